/*
 * Base type for recorders that write captured media to filePath: subclasses override Start, Stop
 * and Kill, whose defaults here do nothing and report success. Two static helpers read a media
 * file's length through the Windows MCI command-string interface. Each opens the file under an
 * alias, queries its length, then closes the alias.
 */
using SnapToolsWPF.utils;
using System.Runtime.InteropServices;
using System.Text;

namespace SnapToolsWPF.overlay.video;

class CaptureProcess
{
    public string filePath;
    public int type;

    /// <summary>
    /// Subclasses set this once recording has started, and their Stop only acts while it is true.
    /// </summary>
    protected bool isRunning;

    [DllImport("winmm.dll")]
    private static extern uint mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr winHandle);

    public static int GetDurationAudio(string filePath)
    {
        Logger.Log("SnapToolsWPF.overlay.video.GetDurationAudio: " + filePath);
        var returnValue = new StringBuilder(32);
        mciSendString(string.Format("open \"{0}\" type waveaudio alias wave", filePath), null, 0, IntPtr.Zero);
        mciSendString("status wave length", returnValue, returnValue.Capacity, IntPtr.Zero);
        mciSendString("close wave", null, 0, IntPtr.Zero);
        int duration = 0;
        // If the reply text is not an integer, TryParse leaves duration at 0, and 0 is returned.
        int.TryParse(returnValue.ToString(), out duration);
        return duration;
    }

    public static int GetDurationVideo(string filePath)
    {
        var returnValue = new StringBuilder(32);
        mciSendString(string.Format("open \"{0}\" alias video", filePath), null, 0, IntPtr.Zero);
        // Forces millisecond units for the length query that follows.
        mciSendString("set video time format ms", null, 0, IntPtr.Zero);
        mciSendString("status video length", returnValue, returnValue.Capacity, IntPtr.Zero);
        mciSendString("close video", null, 0, IntPtr.Zero);
        int duration = 0;
        int.TryParse(returnValue.ToString(), out duration);
        return duration;
    }

    public virtual void Kill()
    {
    }

    public virtual bool Start()
    {
        return true;
    }

    public virtual bool Stop()
    {
        return true;
    }
}
