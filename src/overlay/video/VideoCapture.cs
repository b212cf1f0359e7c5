/*
 * Records a screen region by running an external VideoCapture.exe process, steering it through
 * command-line arguments and standard input, and passing its output back to the overlay. Init must
 * be called first: it stores the settings, works out a bitrate, builds the argument string and
 * sets up the Process with its output handlers, but does not launch it. Start launches the
 * process, begins reading its output and can start a watcher that ends idle recordings. Pause,
 * Resume and Stop each write a one-word command to the process's standard input. The static
 * running flag is shared by the error handler, the watcher loop and Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SnapToolsWPF.utils;

namespace SnapToolsWPF.overlay.video
{
    class VideoCapture
    {
        private static Process captureProcess;
        private static Settings settings;

        /// <summary>
        /// Number of identical screenshot pairs in a row that ends a recording; each pair takes
        /// about one second, so ten means about ten seconds without change.
        /// </summary>
        private static readonly int DUPLICATES_THRESHOLD = 10;
        private static readonly string EXE_PATH = Utilities.GetCurrentWorkingDirectory() + "\\VideoCapture\\VideoCapture.exe";
        public static bool running = false;

        public static void Abort()
        {
            Logger.Log("SnapToolsWPF.overlay.video.VideoCapture.Abort");
            if (running)
            {
                Stop();
            }
        }
        public static void Init(Settings settings)
        {
            VideoCapture.settings = settings;

            // "high", any other string and null all keep the default of 0.15.
            var quality = 0.15;
            if (settings.quality == "low")
                quality = 0.08;
            else if (settings.quality == "medium")
                quality = 0.1;

            // Makes sure outputName is joined to the folder with a separator. Because Settings is
            // a struct, this changes only the parameter copy used to build args, not the copy
            // already stored in the static field.
            if (!settings.outputFolder.EndsWith(@"\"))
                settings.outputFolder += @"\";

            // The integer division truncates before fps and quality are applied. Example: 1280x720
            // gives 921600 / 1000 = 921, times 30 fps = 27630, times 0.1 for medium is about 2763.
            var bitrate = (int)Math.Round(settings.width * settings.height / 1000 * settings.fps * quality);

            // The file path is quoted so a path with spaces stays a single Key=Value argument, and
            // bools are lowercased to "true" or "false".
            var args = $"X={settings.x} Y={settings.y} Width={settings.width} Height={settings.height} Framerate={settings.fps} Bitrate={bitrate} UseHardwareAcceleration={settings.useHardwareAcceleration.ToString().ToLower()} EnableMousePointer=true \"Filepath={(settings.outputFolder + settings.outputName)}\" CaptureSystemAudio={settings.captureSystemAudio.ToString().ToLower()}";
            // Only the first audio device name is passed on.
            if (settings.audioInputDeviceNames.Count > 0)
                args += $" \"AudioInputDeviceName={settings.audioInputDeviceNames.ElementAt(0)}\"";

            Logger.Log("SnapToolsWPF.overlay.video.VideoCapture.Init: " + EXE_PATH + " " + args);

            var ps = new ProcessStartInfo
            {
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = EXE_PATH,
                Arguments = args,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardErrorEncoding = Encoding.UTF8,
                StandardInputEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Frees the process from an earlier Init before it is replaced.
            captureProcess?.Dispose();
            captureProcess = new Process();
            captureProcess.StartInfo = ps;
            captureProcess.EnableRaisingEvents = true;
            // Errors are forwarded to dataSocket only while running, so stderr output that arrives
            // after Stop or auto-termination is dropped.
            captureProcess.ErrorDataReceived += new DataReceivedEventHandler((sender, e) =>
            {
                if (running)
                {
                    FFmpeg.WebcamHide(false);
                    Overlay.OnVideoCaptureMessage(new Dictionary<string, string>
                    {
                        ["message"] = "SnapToolsWPF.overlay.video: " + e.Data,
                        ["status"] = "error"
                    }, App.dataSocket);
                }
            });
            // Each non-empty line is trimmed and sent to statusSocket as a success message.
            // "Recording" and "Paused" also start and stop the UI timer, using BeginInvoke to run
            // the script on the webview's thread.
            captureProcess.OutputDataReceived += new DataReceivedEventHandler((sender, e) =>
            {
                var data = e.Data;
                if (data != null && data.Length > 0)
                {
                    data = data.Trim();

                    if (data == "Recording")
                    {
                        Overlay.webview.BeginInvoke(new Action(() =>
                        {
                            Overlay.webview.ExecuteScriptAsync("Timer.start()");
                        }));
                    }
                    else if (data == "Paused")
                    {
                        Overlay.webview.BeginInvoke(new Action(() =>
                        {
                            Overlay.webview.ExecuteScriptAsync("Timer.stop()");
                        }));
                    }

                    Overlay.OnVideoCaptureMessage(new Dictionary<string, string>
                    {
                        ["message"] = data,
                        ["status"] = "success"
                    }, App.statusSocket);
                }
            });
        }
        public static void Pause()
        {
            Logger.Log("SnapToolsWPF.overlay.video.VideoCapture.Pause");
            // StandardInput is only available once Start has launched the process, so calling this
            // before Start throws InvalidOperationException.
            captureProcess.StandardInput.WriteLine("Pause");
        }
        public static void Resume()
        {
            Logger.Log("SnapToolsWPF.overlay.video.VideoCapture.Resume");
            captureProcess.StandardInput.WriteLine("Resume");
        }
        public static void Start()
        {
            Logger.Log("SnapToolsWPF.overlay.video.VideoCapture.Start");
            captureProcess.Start();
            // The async reads have to follow Start, and the DataReceived handlers fire only after
            // these calls.
            captureProcess.BeginErrorReadLine();
            captureProcess.BeginOutputReadLine();

            running = true;

            // Each pass takes two screenshots of the region 500 ms apart. A matching pair
            // increases the count and a differing pair resets it to zero. When the threshold is
            // reached, the loop clears running and calls Overlay.Stop. The loop also ends as soon
            // as Stop clears the flag.
            if (settings.autoTerminate)
            {
                Task.Run(() =>
                {
                    int duplicateCount = 0;
                    while (running)
                    {
                        Thread.Sleep(500);
                        var bmp1 = Utilities.Capture(settings.x, settings.y, settings.width, settings.height);
                        Thread.Sleep(500);
                        var bmp2 = Utilities.Capture(settings.x, settings.y, settings.width, settings.height);
                        var sameImage = Utilities.CompareBitmapsFast(bmp1, bmp2);
                        bmp1.Dispose();
                        bmp2.Dispose();

                        if (sameImage)
                        {
                            if (++duplicateCount == DUPLICATES_THRESHOLD)
                            {
                                running = false;
                                Overlay.Stop();
                            }
                        }
                        else
                        {
                            duplicateCount = 0;
                        }
                    }
                });
            }
        }
        public static bool Stop()
        {
            Logger.Log("SnapToolsWPF.overlay.video.VideoCapture.Stop");
            // The flag is cleared before the Terminate command so the watcher loop and the error
            // handler stop first. WaitForExit then blocks until the process exits, with no
            // timeout.
            running = false;
            captureProcess.StandardInput.WriteLine("Terminate");
            captureProcess.WaitForExit();
            return true;
        }

        public struct Settings
        {
            public int x { get; set; }
            public int y { get; set; }
            public int width { get; set; }
            public int height { get; set; }
            public int fps { get; set; }
            public string outputFolder { get; set; }
            public string outputName { get; set; }
            public List<string> audioInputDeviceNames { get; set; }
            public bool captureSystemAudio { get; set; }
            public bool autoTerminate { get; set; }
            public bool useHardwareAcceleration { get; set; }
            public string quality { get; set; }
        }
    }
}
