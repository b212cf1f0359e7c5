using System.IO;

namespace SnapToolsWPF.utils;

internal class Logger
{
    private static readonly string FILE_PATH = Path.Join(Path.GetTempPath(), "SnapToolsWPF.log");
    private static readonly object fileLock = new object();

    /// <summary>
    /// Appends a time-stamped line to SnapToolsWPF.log in the temp folder; an error also goes to
    /// standard error.
    /// </summary>
    public static void Log(string message, bool error = false)
    {
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
        lock (fileLock)
        {
            File.AppendAllText(FILE_PATH, line + Environment.NewLine);
        }
        if (error)
        {
            Console.Error.WriteLine(line);
        }
    }
}
