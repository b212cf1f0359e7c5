/*
 * Records screen regions and shows webcam previews by launching the bundled ffmpeg, ffplay and
 * ffprobe executables and a separate webcam helper. A recording is a list of segments: GrabRegion
 * adds and starts an FFmpegCapture, GrabRegionPause stops the newest one, and GrabRegionStop stops
 * it, has each segment merge its audio into its video, then joins the segments into one file. The
 * static fields ffmpegCaptures, settings and hasAborted carry that state between calls, and Abort
 * tears it down on failure. Results reach the overlay through Overlay.OnFFmpegMessage, and device
 * listing and access checks parse ffmpeg and ffplay error output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SnapToolsWPF.overlay.selection;
using SnapToolsWPF.overlay.video.ffmpeg;
using SnapToolsWPF.utils;

namespace SnapToolsWPF.overlay.video.ffmpeg
{
    class FFmpeg
    {
        public static readonly string FFMPEG_DIR_PATH = Utilities.GetCurrentWorkingDirectory() + "\\ffmpeg\\";

        /// <summary>
        /// Preview process of the latest WebcamShow or WebcamShowNew call; it is never reset to
        /// null, so WebcamHide checks HasExited before killing it.
        /// </summary>
        private static Process webcamProcess = null;
        /// <summary>
        /// Copy of the settings from the latest GrabRegion call, with even width and height; the
        /// assembly and stop steps take the output folder and name from it.
        /// </summary>
        private static Settings settings;

        /// <summary>
        /// A struct, so every method and capture that receives it works on its own copy.
        /// </summary>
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
        }

        private static readonly string ABORT_MESSAGE_DEFAULT = "FFmpeg quit unexpectedly";

        private const int WS_EX_NOACTIVATE = 0x08000000;

        public static readonly int AUDIO_BITRATE = 44100;
        public static readonly int AUDIO_CHANNELS = 2;
        public static readonly string EXTENSION_AUDIO = ".wav";
        public static readonly string EXTENSION_VIDEO = ".wmv";
        public static readonly string FFMPEG_EXE_PATH = FFMPEG_DIR_PATH + "ffmpeg.exe";
        private static readonly string FFPLAY_EXE_PATH = FFMPEG_DIR_PATH + "ffplay.exe";
        public static readonly string FFPROBE_EXE_PATH = FFMPEG_DIR_PATH + "ffprobe.exe";
        private static readonly string WEBCAM_EXE_PATH = Utilities.GetCurrentWorkingDirectory() + "\\Webcam\\Webcam.exe";

        /// <summary>
        /// Segments of the current recording in start order; pause and stop act on the last one,
        /// and GrabRegionStop empties the list.
        /// </summary>
        private static List<FFmpegCapture> ffmpegCaptures = [];

        /// <summary>
        /// Set by Abort and cleared only at the start of the next GrabRegion call; while it is set,
        /// pause and stop report the abort again instead of touching the captures.
        /// </summary>
        private static bool hasAborted = false;

        /// <summary>
        /// Kills every segment's capture processes and deletes each segment's merged file, hides
        /// the webcam without a status message, and returns the error payload: the message, the
        /// text of a log file and status 'error'. The segment list itself is left for
        /// GrabRegionStop to clear.
        /// </summary>
        public static Dictionary<string, string> Abort(string message)
        {
            hasAborted = true;

            foreach (FFmpegCapture c in ffmpegCaptures)
            {
                c.Kill();

                try
                {
                    File.Delete(c.filePath);
                }
                catch (Exception) { }
            }

            WebcamHide(false);

            Logger.Log(typeof(FFmpeg) + ".Abort: " + message);

            return new()
            {
                { "message", message },
                { "report", GetReport() },
                { "status", "error" },
            };
        }

        /// <summary>
        /// Starts the executable without a console window and returns it running; the caller owns
        /// the process. Standard error is redirected as UTF-8 only on request, for callers that
        /// parse ffmpeg's diagnostics.
        /// </summary>
        public static Process CreateProcess(string exePath, string arguments, bool redirectStderr = false)
        {
            Process p = new();

            ProcessStartInfo info = new()
            {
                FileName = exePath,
                Arguments = arguments,
                CreateNoWindow = true
            };

            if (redirectStderr)
            {
                info.RedirectStandardError = true;
                info.StandardErrorEncoding = System.Text.Encoding.UTF8;
            }

            p.StartInfo = info;
            p.Start();

            return p;
        }

        /// <summary>
        /// Lists the options of a DirectShow video device and returns each distinct frame size
        /// once, ordered by width. Quotes in the name are escaped so it stays one quoted argument.
        /// </summary>
        public static List<Dictionary<string, int>> GetCaptureDeviceResolutions(string videoDeviceName)
        {
            string arguments = "-hide_banner -list_options true -f dshow -i video=\"" + videoDeviceName?.Replace("\"", "\\\"") + "\"";

            Logger.Log(typeof(FFmpeg) + ".GetCaptureDeviceResolutions: " + FFMPEG_EXE_PATH + " " + arguments);

            using Process ffmpegProcess = CreateProcess(FFMPEG_EXE_PATH, arguments, true);
            string data = ffmpegProcess.StandardError.ReadToEnd();
            ffmpegProcess.WaitForExit();

            List<string> resolutionStrings = [];
            List<Dictionary<string, int>> resolutions = [];

            try
            {
                foreach (string line in data.Split("\n"))
                {
                    string trimmedLine = line.Trim();

                    // Example: in 'min s=640x480 fps=30 max s=640x480 fps=30' the text from the
                    // first 's=' to the next space is '640x480', giving width 640 and height 480.
                    if (trimmedLine.Contains("min s=") && trimmedLine.Contains("max s="))
                    {
                        int start = trimmedLine.IndexOf("s=") + 2;
                        string resolutionString = trimmedLine.Substring(start, trimmedLine.IndexOf(" ", start) - start);

                        if (!resolutionStrings.Contains(resolutionString))
                        {
                            resolutionStrings.Add(resolutionString);

                            string[] components = resolutionString.Split("x");

                            resolutions.Add(new()
                            {
                                { "width", int.Parse(components[0]) },
                                { "height", int.Parse(components[1]) }
                            });
                        }
                    }
                }

                resolutions.Sort((Dictionary<string, int> x, Dictionary<string, int> y) =>
                {
                    return x["width"].CompareTo(y["width"]);
                });
            }
            catch (Exception ex)
            {
                // A malformed size ends parsing here; the sizes gathered so far are returned,
                // unsorted.
                Logger.Log("ERROR: " + typeof(FFmpeg) + ".GetCaptureDeviceResolutions: " + ex.Message, true);
            }

            return resolutions;
        }

        /// <summary>
        /// Lists DirectShow devices by giving ffmpeg a dummy input and reading its error output;
        /// both lists are empty when nothing matches.
        /// </summary>
        public static Dictionary<string, List<string>> GetCaptureDevices()
        {
            string arguments = "-hide_banner -list_devices true -f dshow -i dummy";

            Logger.Log(typeof(FFmpeg) + ".GetCaptureDevices: " + FFMPEG_EXE_PATH + " " + arguments);

            using Process ffmpegProcess = CreateProcess(FFMPEG_EXE_PATH, arguments, true);
            string data = ffmpegProcess.StandardError.ReadToEnd();
            ffmpegProcess.WaitForExit();

            Dictionary<string, List<string>> deviceNames = new()
            {
                { "audio", [] },
                { "video", [] }
            };

            try
            {
                foreach (string line in data.Split("\n"))
                {
                    string trimmedLine = line.Trim();

                    if (trimmedLine.EndsWith("(audio)") || trimmedLine.EndsWith("(video)"))
                    {
                        // The name is the text between the first two double quotes: a line reading
                        // "Mic 1" (audio) gives Mic 1. A matching line without both quotes makes
                        // Substring throw, which ends parsing and keeps the names found so far.
                        int start = trimmedLine.IndexOf("\"") + 1;
                        int end = trimmedLine.IndexOf("\"", start);

                        string deviceName = trimmedLine.Substring(start, end - start);

                        if (trimmedLine.EndsWith("(audio)"))
                        {
                            deviceNames["audio"].Add(deviceName);
                        }
                        else
                        {
                            deviceNames["video"].Add(deviceName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("ERROR: " + typeof(FFmpeg) + ".GetCaptureDevices: " + ex.Message, true);
            }

            return deviceNames;
        }

        /// <summary>
        /// Whole text of the last *.log file that Directory.GetFiles lists in the working
        /// directory, or an empty string if there is none.
        /// </summary>
        private static string GetReport()
        {
            string[] reports = Directory.GetFiles(Utilities.GetCurrentWorkingDirectory(), "*.log");

            if (reports.Length > 0)
            {
                return File.ReadAllText(reports.Last());
            }

            return "";
        }

        /// <summary>
        /// Starts a new segment, either the first of a recording or a resume after GrabRegionPause.
        /// A pending abort is reported on the data socket instead, and false is returned without
        /// capturing.
        /// </summary>
        public static bool GrabRegion(Settings settings)
        {
            if (hasAborted)
            {
                App.SendString(App.dataSocket, JsonSerializer.Serialize(Abort(ABORT_MESSAGE_DEFAULT)));
                // The abort is reported once; the next recording starts afresh.
                hasAborted = false;
                return false;
            }

            // Rounded down to even sizes: 1279x721 becomes 1278x720.
            settings.width -= settings.width % 2;
            settings.height -= settings.height % 2;

            FFmpeg.settings = settings;

            FFmpegCapture capture = new(settings);

            // Added before Start so that an Abort raised inside Start also kills and deletes this
            // segment.
            ffmpegCaptures.Add(capture);

            capture.Start();

            return true;
        }

        /// <summary>
        /// Builds the final output from the merged segment files: several are joined by ffmpeg's
        /// concat demuxer, and a single one is moved to the output name. Returns false if a segment
        /// file is missing, the list file cannot be written or ffmpeg exits non-zero.
        /// </summary>
        private static bool GrabRegionAssemble()
        {
            if (ffmpegCaptures.Count > 1)
            {
                StringBuilder sb = new();

                foreach (FFmpegCapture c in ffmpegCaptures)
                {
                    if (File.Exists(c.filePath))
                    {
                        sb.Append("file '").Append(c.filePath).AppendLine("'");
                    }
                    else
                    {
                        return false;
                    }
                }

                string concatFilePath = settings.outputFolder + "\\_" + (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) + "_l.txt";

                try
                {
                    File.WriteAllText(concatFilePath, sb.ToString().Trim());
                }
                catch (Exception ex)
                {
                    Logger.Log("ERROR: " + typeof(FFmpeg) + ".GrabRegionAssemble: Unable to write '" + concatFilePath + "'; " + ex.Message);
                    return false;
                }

                // -safe 0 allows absolute paths in the list, -c copy joins without re-encoding,
                // and -y overwrites an existing output.
                string arguments = "-safe 0 -f concat -i \"" + concatFilePath + "\" -c copy -y \"" + settings.outputFolder + "\\" + settings.outputName + EXTENSION_VIDEO + "\"";

                Logger.Log(typeof(FFmpeg) + ".GrabRegionAssemble: " + FFMPEG_EXE_PATH + " " + arguments);

                using Process ffmpegProcess = CreateProcess(FFMPEG_EXE_PATH, arguments);
                ffmpegProcess.WaitForExit();

                try
                {
                    File.Delete(concatFilePath);
                }
                catch (Exception ex)
                {
                    Logger.Log("ERROR: " + typeof(FFmpeg) + ".GrabRegionAssemble: Unable to delete '" + concatFilePath + "'; " + ex.Message);
                }

                return ffmpegProcess.ExitCode == 0;
            }
            else
            {
                try
                {
                    string outputFilePath = settings.outputFolder + "\\" + settings.outputName + EXTENSION_VIDEO;

                    // File.Move does not overwrite, so an existing output is deleted first. After
                    // the move the segment's old path is gone, so GrabRegionStop's later delete
                    // leaves the output alone.
                    if (File.Exists(outputFilePath))
                    {
                        File.Delete(outputFilePath);
                    }

                    File.Move(ffmpegCaptures.Last().filePath, outputFilePath);

                    return true;
                }
                catch (Exception ex)
                {
                    Overlay.OnFFmpegMessage(Abort("ERROR: " + typeof(FFmpeg) + ".GrabRegionAssemble: Unable rename capture; " + ex.Message), App.dataSocket);
                    return false;
                }
            }
        }

        /// <summary>
        /// Stops the newest segment so its files are complete; resuming calls GrabRegion, which
        /// adds a new segment. Needs at least one segment, as Last() throws on an empty list.
        /// </summary>
        public static void GrabRegionPause()
        {
            if (hasAborted || !ffmpegCaptures.Last().Stop())
            {
                Overlay.OnFFmpegMessage(Abort(ABORT_MESSAGE_DEFAULT), App.dataSocket);
            }
        }

        /// <summary>
        /// Finishes the recording and sends one of: 'success' with the output path, an abort, or
        /// 'canceled' when nothing was recorded. Each branch ends by clearing the segment list and
        /// hiding the busy window, so the next recording starts from an empty list.
        /// </summary>
        public static async void GrabRegionStop()
        {
            if (hasAborted)
            {
                Overlay.OnFFmpegMessage(Abort(ABORT_MESSAGE_DEFAULT), App.dataSocket);
            }
            else if (ffmpegCaptures.Count == 0)
            {
                Overlay.OnFFmpegMessage(new()
                {
                    { "status", "canceled" }
                }, App.dataSocket);
            }
            else if (!ffmpegCaptures.Last().Stop())
            {
                Overlay.OnFFmpegMessage(Abort("ERROR: " + typeof(FFmpeg) + ".GrabRegionStop: Unable to stop capture"), App.dataSocket);
            }
            else
            {
                App.BusyWindowShow(Overlay.settings.x, Overlay.settings.y);

                bool assembleFailed = false;

                // Each segment muxes its own audio into its video first; the loop stops at the
                // first failure.
                foreach (FFmpegCapture c in ffmpegCaptures)
                {
                    if (!c.Assemble())
                    {
                        assembleFailed = true;
                        break;
                    }
                }

                // The join runs after every merge because it reads each segment's filePath, which
                // Assemble may change.
                if (assembleFailed || !GrabRegionAssemble())
                {
                    Overlay.OnFFmpegMessage(Abort("ERROR: " + typeof(FFmpeg) + ".GrabRegionStop: Unable to assemble captures"), App.dataSocket);
                }
                else
                {
                    // Segment files are deleted only on success; on failure Abort deletes them.
                    foreach (FFmpegCapture c in ffmpegCaptures)
                    {
                        try
                        {
                            File.Delete(c.filePath);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("ERROR: " + typeof(FFmpeg) + ".GrabRegionStop: Unable to delete '" + c.filePath + "'; " + ex.Message);
                        }
                    }

                    Overlay.OnFFmpegMessage(new()
                    {
                        { "filePath", settings.outputFolder + "\\" + settings.outputName + EXTENSION_VIDEO },
                        { "status", "success" }
                    }, App.dataSocket);
                }
            }

            ffmpegCaptures.Clear();

            App.BusyWindowHide();
        }

        public static Task<bool> HasAccessAudioCaptureDevice(string deviceName)
        {
            return HasAccessCaptureDevice(deviceName, "audio");
        }

        /// <summary>
        /// Opens the device in ffplay with its window far off-screen and only errors logged, kills
        /// ffplay after 1.5 seconds, and reads its error output to the end. The device counts as
        /// inaccessible only when that output contains 'I/O error'; any other output yields true.
        /// </summary>
        private static async Task<bool> HasAccessCaptureDevice(string deviceName, string type)
        {
            string arguments = "-left -10000 -top 0 -loglevel error -noborder -fast -an -f dshow " + type + "=\"" + deviceName?.Replace("\"", "\\\"") + "\"";

            Logger.Log(typeof(FFmpeg) + ".HasAccessCaptureDevice: " + FFPLAY_EXE_PATH + " " + arguments);

            Process ffmpegProcess = CreateProcess(FFPLAY_EXE_PATH, arguments, true);

            // Not awaited: the kill runs in the background and, by ending ffplay, closes its error
            // stream so the read below can finish.
            Task.Run(async () =>
            {
                await Task.Delay(1500);
                ffmpegProcess.Kill();
            });

            string data = await ffmpegProcess.StandardError.ReadToEndAsync();

            return !data.Contains("I/O error");
        }

        public static Task<bool> HasAccessVideoCaptureDevice(string deviceName)
        {
            return HasAccessCaptureDevice(deviceName, "video");
        }

        private static void SignalError(int socket)
        {
            Overlay.OnFFmpegMessage(new()
            {
                { "status", "error" }
            }, socket);
        }

        private static void SignalSuccess(int socket)
        {
            Overlay.OnFFmpegMessage(new()
            {
                { "status", "success" }
            }, socket);
        }

        /// <summary>
        /// Kills the preview if it is still running and waits for it to end. Success is signalled
        /// only when signal is true and a preview was ever started.
        /// </summary>
        public static void WebcamHide(bool signal = true)
        {
            if (webcamProcess != null)
            {
                if (!webcamProcess.HasExited)
                {
                    webcamProcess.Kill();
                    webcamProcess.WaitForExit();
                }

                if (signal)
                {
                    SignalSuccess(App.statusSocket);
                }
            }
        }

        /// <summary>
        /// Replaces any preview with a borderless, always-on-top ffplay window at the given
        /// position and capture size, then finds that window and signals success or error on the
        /// status socket.
        /// </summary>
        public static async void WebcamShow(string deviceName, int x, int y, int width, int height)
        {
            FFmpeg.WebcamHide(false);

            // A fresh GUID makes the title unique, so FindWindow cannot match a window from an
            // earlier preview.
            string title = "snap_webcam_" + System.Guid.NewGuid().ToString();

            string arguments = "-left " + x + " -top " + y + " -window_title " + title
                             + " -noborder -fast -alwaysontop -err_detect ignore_err -loglevel error -rtbufsize 100M -f dshow -video_size "
                             + width + "x" + height + " -i video=\"" + deviceName?.Replace("\"", "\\\"") + "\"";

            Logger.Log(typeof(FFmpeg) + ".WebcamShow: " + FFPLAY_EXE_PATH + " " + arguments);

            webcamProcess = CreateProcess(FFPLAY_EXE_PATH, arguments); // No redirect

            int counter = 0;
            nint webcamHwnd = Utilities.FindWindow(null!, title);

            while (webcamHwnd == nint.Zero && counter < 30)
            {
                await Task.Delay(100);

                webcamHwnd = Utilities.FindWindow(null!, title);

                counter += 1;
            }

            if (webcamHwnd == nint.Zero)
            {
                FFmpeg.WebcamHide(false);

                SignalError(App.statusSocket);
            }
            else
            {
                // The no-activate style keeps clicks on the preview from taking focus; the
                // foreground then goes to the shell window.
                Utilities.SetWindowLong(webcamHwnd, Utilities.GWL_EXSTYLE, WS_EX_NOACTIVATE);
                Utilities.SetForegroundWindow(Utilities.GetShellWindow());

                SignalSuccess(App.statusSocket);
            }
        }

        /// <summary>
        /// Shows the preview through the separate Webcam.exe helper instead of ffplay. The helper
        /// answers by creating one of two marker files in the temp folder; a background task
        /// watches for them and posts success or error on the captured synchronization context. If
        /// the helper exits before creating either file, no status is sent.
        /// </summary>
        public static async void WebcamShowNew(string deviceName, int x, int y, int width, int height)
        {
            string arguments = "0 " + x + " " + y + " " + width + " " + height;

            try
            {
                FFmpeg.WebcamHide(false);

                string tempFileError = Path.GetTempPath() + "_SNAPTOOLS_WEBCAM_ERROR";
                string tempFileReady = Path.GetTempPath() + "_SNAPTOOLS_WEBCAM_READY";

                // Stale markers from an earlier run are removed so they are not taken as this
                // launch's answer.
                if (File.Exists(tempFileError))
                {
                    File.Delete(tempFileError);
                }

                if (File.Exists(tempFileReady))
                {
                    File.Delete(tempFileReady);
                }

                Logger.Log(typeof(FFmpeg) + ".WebcamShow: " + WEBCAM_EXE_PATH + " " + arguments);

                webcamProcess = new()
                {
                    StartInfo = new()
                    {
                        FileName = WEBCAM_EXE_PATH,
                        Arguments = arguments,
                        CreateNoWindow = true,
                        RedirectStandardInput = true
                    }
                };

                webcamProcess.StartInfo.EnvironmentVariables.Add("OPENCV_VIDEOIO_MSMF_ENABLE_HW_TRANSFORMS", "0");
                webcamProcess.Start();

                Utilities.SetForegroundWindow(Utilities.GetShellWindow());

                // The context is captured on the calling thread so status messages are posted back
                // to it; the local copy keeps the poll on this launch even if webcamProcess is
                // replaced.
                SynchronizationContext context = SynchronizationContext.Current;
                Process process = webcamProcess;

                Task.Run(async () =>
                {
                    // Polls until the helper is ready, reports an error or exits.
                    while (true)
                    {
                        System.Threading.Thread.Sleep(100);

                        if (File.Exists(tempFileError))
                        {
                            File.Delete(tempFileError);
                            context.Post(_ => SignalError(App.statusSocket), null);
                            return;
                        }
                        else if (File.Exists(tempFileReady))
                        {
                            break;
                        }
                        else if (process.HasExited)
                        {
                            return;
                        }
                    }

                    File.Delete(tempFileReady);

                    context.Post(_ =>
                    {
                        SignalSuccess(App.statusSocket);
                    }, null);
                });
            }
            catch (Exception ex)
            {
                // A failure while clearing markers or launching hides the preview and reports an
                // error.
                Logger.Log(typeof(FFmpeg) + ".WebcamShow: " + WEBCAM_EXE_PATH + " " + arguments + "; " + ex.Message);
                WebcamHide(false);
                SignalError(App.statusSocket);
            }
        }
    }
}
