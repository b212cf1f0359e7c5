/*
 * Drives the ffmpeg and ffplay command-line tools, plus a separate Webcam helper executable, for
 * DirectShow capture devices. Device and resolution lists come from parsing ffmpeg's stderr
 * listing. Access checks run ffplay briefly off-screen and look for an I/O error. The webcam
 * overlay is shown either by ffplay in a borderless window found by its unique title (WebcamShow),
 * or by the helper, which answers through marker files in the temp folder (WebcamShowNew). Both
 * share one webcamProcess field, end any previous window through WebcamHide(false), and report
 * success or error to App.statusSocket through Overlay.OnVideoCaptureMessage.
 */
using SnapToolsWPF.utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace SnapToolsWPF.overlay.video {
    class FFmpeg {
        public static readonly string FFMPEG_DIR_PATH = Utilities.GetCurrentWorkingDirectory() + @"\ffmpeg\";
        private static readonly string FFMPEG_EXE_PATH = FFMPEG_DIR_PATH + "ffmpeg.exe";
        private static readonly string FFPLAY_EXE_PATH = FFMPEG_DIR_PATH + "ffplay.exe";
        public static readonly string FFPROBE_EXE_PATH = FFMPEG_DIR_PATH + "ffprobe.exe";
        private static readonly string WEBCAM_EXE_PATH = Utilities.GetCurrentWorkingDirectory() + "\\Webcam\\Webcam.exe";

        private static readonly string ABORT_MESSAGE_DEFAULT = "FFmpeg quit unexpectedly";

        /// <summary>
        /// Holds whichever webcam process was started last. It is never cleared, so after the first
        /// show WebcamHide keeps seeing a process even if that process has already exited.
        /// </summary>
        private static Process webcamProcess;

        /// <summary>
        /// The process is started before this returns. With redirectStderr set, stderr is decoded
        /// as UTF-8 so device names outside ASCII come through intact, and the caller must read
        /// that stream.
        /// </summary>
        private static Process CreateProcess(string exePath, string arguments, bool redirectStderr = false) {
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo {
                FileName = exePath,
                Arguments = arguments,
                CreateNoWindow = true
            };

            if (redirectStderr) {
                startInfo.RedirectStandardError = true;
                startInfo.StandardErrorEncoding = Encoding.UTF8;
            }

            process.StartInfo = startInfo;
            process.Start();
            return process;
        }

        /// <summary>
        /// Escapes a value that callers wrap in double quotes, following Windows command-line
        /// parsing. Backslashes before a quote are doubled plus one, so a\"b becomes a\\\"b. Other
        /// backslashes stay as they are. Trailing backslashes are doubled so the closing quote
        /// still ends the argument: C:\d\ becomes C:\d\\.
        /// </summary>
        private static string EscapeArgument(string value) {
            if (string.IsNullOrEmpty(value)) return value;
            var sb = new StringBuilder();
            int backslashes = 0;
            foreach (char ch in value) {
                if (ch == '\\') {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Returns the distinct capture sizes ffmpeg lists for one video device, as width/height
        /// dictionaries sorted by width. The list is empty if nothing matches.
        /// </summary>
        public static List<Dictionary<string, int>> GetCaptureDeviceResolutions(string videoDeviceName) {
            /*
                example output:
                    [dshow @ 00000158f3f3b2c0] DirectShow video device options (from video devices)
                    [dshow @ 00000158f3f3b2c0]  Pin "Video" (alternative pin name "Video")
                    [dshow @ 00000158f3f3b2c0]  vcodec=mjpeg  min s=1280x720 fps=60 max s=1280x720 fps=60
                    [dshow @ 00000158f3f3b2c0]  vcodec=mjpeg  min s=640x360 fps=60 max s=640x360 fps=60
                    [dshow @ 00000158f3f3b2c0]  vcodec=mjpeg  min s=640x480 fps=120 max s=640x480 fps=120
                    [dshow @ 00000158f3f3b2c0]  vcodec=mjpeg  min s=848x480 fps=120 max s=848x480 fps=120
                    [dshow @ 00000158f3f3b2c0]  vcodec=mjpeg  min s=960x540 fps=60 max s=960x540 fps=60
                    [dshow @ 00000158f3f3b2c0]  vcodec=mjpeg  min s=960x540 fps=120 max s=960x540 fps=120
                    [dshow @ 00000158f3f3b2c0]  vcodec=mjpeg  min s=1280x720 fps=60 max s=1280x720 fps=60
                    [dshow @ 000001755bfe5300] DirectShow video device options (from video devices)
                    [dshow @ 000001755bfe5300]  Pin "Video" (alternative pin name "Video")
                    [dshow @ 000001755bfe5300]   pixel_format=yuyv422  min s=640x480 fps=30 max s=640x480 fps=30
                    [dshow @ 000001755bfe5300]   pixel_format=yuyv422  min s=1280x720 fps=10 max s=1280x720 fps=10
                    [dshow @ 000001755bfe5300]   vcodec=mjpeg  min s=640x480 fps=30 max s=640x480 fps=30
                    [dshow @ 000001755bfe5300]   vcodec=mjpeg  min s=1280x720 fps=10 max s=1280x720 fps=10
             */

            string arguments = $"-hide_banner -list_options true -f dshow -i video=\"{EscapeArgument(videoDeviceName)}\"";
            Logger.Log($"SnapToolsWPF.overlay.video.FFmpeg.GetCaptureDeviceResolutions: {FFMPEG_EXE_PATH} {arguments}", false);

            using Process process = CreateProcess(FFMPEG_EXE_PATH, arguments, true);
            // stderr is read to the end before waiting for exit, because a full pipe could
            // otherwise block ffmpeg.
            string errOutput = process.StandardError.ReadToEnd();
            process.WaitForExit();

            var resolutions = new List<string>();
            var resolutionsParsed = new List<Dictionary<string, int>>();
            try {
                foreach (var line in errOutput.Split("\n")) {
                    var trimmedLine = line.Trim();
                    if (trimmedLine.Contains("min s=") && trimmedLine.Contains("max s=")) {
                        // The first "s=" is the min size. In "vcodec=mjpeg  min s=640x480 fps=30
                        // …" the text between it and the next space is "640x480".
                        var startIndex = trimmedLine.IndexOf("s=", StringComparison.Ordinal) + 2;
                        var endIndex = trimmedLine.IndexOf(" ", startIndex, StringComparison.Ordinal);
                        var resolution = trimmedLine.Substring(startIndex, endIndex - startIndex);

                        // Many pixel formats and frame rates repeat a size; each size is kept
                        // once, in the order first seen.
                        if (!resolutions.Contains(resolution)) {
                            resolutions.Add(resolution);
                            var components = resolution.Split("x");
                            resolutionsParsed.Add(new Dictionary<string, int> {
                                { "width", int.Parse(components[0]) },
                                { "height", int.Parse(components[1]) },
                            });
                        }
                    }
                }
                // With the sample output the result is 640x360/640x480 (in either order, since
                // List.Sort is unstable), then 848x480, 960x540 and 1280x720.
                resolutionsParsed.Sort((x, y) => x["width"].CompareTo(y["width"]));
            } catch (Exception e) {
                // On a parse error, the sizes collected so far are returned, unsorted.
                Logger.Log($"ERROR: SnapToolsWPF.overlay.video.FFmpeg.GetCaptureDeviceResolutions: {e.Message}", true);
            }
            return resolutionsParsed;
        }

        /// <summary>
        /// Both keys are always present, even when no devices are found.
        /// </summary>
        public static Dictionary<string, List<string>> GetCaptureDevices() {
            string arguments = "-hide_banner -list_devices true -f dshow -i dummy";
            Logger.Log($"SnapToolsWPF.overlay.video.FFmpeg.GetCaptureDevices: {FFMPEG_EXE_PATH} {arguments}", false);
            using Process process = CreateProcess(FFMPEG_EXE_PATH, arguments, true);
            string errOutput = process.StandardError.ReadToEnd();
            process.WaitForExit();

            Dictionary<string, List<string>> devices = new Dictionary<string, List<string>> {
                { "audio", new List<string>() },
                { "video", new List<string>() },
            };

            try {
                foreach (var line in errOutput.Split("\n")) {
                    // Trim also removes the '\r' of Windows line endings, which would otherwise
                    // defeat the EndsWith checks.
                    var trimmedLine = line.Trim();
                    if (trimmedLine.EndsWith("(audio)") || trimmedLine.EndsWith("(video)")) {
                        // The name is the text between the first two double quotes: "Cam A"
                        // (video) gives Cam A.
                        var startIndex = trimmedLine.IndexOf("\"", StringComparison.Ordinal) + 1;
                        var endIndex = trimmedLine.IndexOf("\"", startIndex, StringComparison.Ordinal);
                        var deviceName = trimmedLine.Substring(startIndex, endIndex - startIndex);

                        if (trimmedLine.EndsWith("(audio)")) {
                            devices["audio"].Add(deviceName);
                        } else {
                            devices["video"].Add(deviceName);
                        }
                    }
                }
            } catch (Exception e) {
                Logger.Log($"ERROR: SnapToolsWPF.overlay.video.FFmpeg.GetCaptureDevices: {e.Message}", true);
            }

            return devices;
        }

        public static Task<bool> HasAccessAudioCaptureDevice(string deviceName) {
            return HasAccessCaptureDevice(deviceName, "audio");
        }

        /// <summary>
        /// Plays the device in ffplay off-screen at -10000, with audio playback off and only errors
        /// logged. The result is false only when stderr mentions "I/O error".
        /// </summary>
        private static async Task<bool> HasAccessCaptureDevice(string deviceName, string type) {
            string arguments = $"-left -10000 -top 0 -loglevel error -noborder -fast -an -f dshow {type}=\"{EscapeArgument(deviceName)}\"";
            Logger.Log($"SnapToolsWPF.overlay.video.FFmpeg.HasAccessCaptureDevice: {FFPLAY_EXE_PATH} {arguments}", false);

            Process ffmpegProcess = CreateProcess(FFPLAY_EXE_PATH, arguments, true);
            // ffplay would run indefinitely, so it is killed after 1.5 s. Its exit closes stderr
            // and lets the read below finish.
            Task.Run(async () => {
                await Task.Delay(1500);
                ffmpegProcess.Kill();
            });
            string output = await ffmpegProcess.StandardError.ReadToEndAsync();
            return !output.Contains("I/O error");
        }

        public static Task<bool> HasAccessVideoCaptureDevice(string deviceName) {
            return HasAccessCaptureDevice(deviceName, "video");
        }

        private static void SignalError(int socket) {
            Overlay.OnVideoCaptureMessage(new Dictionary<string, string>() {
                { "status", "error" }
            }, socket);
        }

        private static void SignalSuccess(int socket) {
            Overlay.OnVideoCaptureMessage(new Dictionary<string, string>() {
                { "status", "success" }
            }, socket);
        }

        /// <summary>
        /// Kills a running webcam process and waits for it to exit. Success is reported only when
        /// signal is true and a process has ever been started.
        /// </summary>
        public static void WebcamHide(bool signal = true) {
            if (webcamProcess != null) {
                if (!webcamProcess.HasExited) {
                    webcamProcess.Kill();
                    webcamProcess.WaitForExit();
                }
                if (signal) SignalSuccess(App.statusSocket);
            }
        }

        /// <summary>
        /// Shows the device in a borderless, always-on-top ffplay window at the given position and
        /// capture size. The outcome is reported once its window appears or fails to.
        /// </summary>
        public static async void WebcamShow(string deviceName, int x, int y, int width, int height) {
            WebcamHide(false);
            // A GUID makes the title unique, so FindWindow matches only this instance's window.
            string title = "snap_webcam_" + Guid.NewGuid().ToString();
            string arguments = $"-left {x} -top {y} -window_title {title} -noborder -fast -alwaysontop " +
                               $"-err_detect ignore_err -loglevel error " +
                               $"-rtbufsize 100M " +
                               $"-f dshow -video_size {width}x{height} -i video=\"{EscapeArgument(deviceName)}\"";
            Logger.Log($"SnapToolsWPF.overlay.video.FFmpeg.WebcamShow: {FFPLAY_EXE_PATH} {arguments}", false);

            webcamProcess = CreateProcess(FFPLAY_EXE_PATH, arguments);

            int counter = 0;
            IntPtr handle = Utilities.FindWindow(null, title);
            // Polls every 100 ms with up to 30 retries, about 3 s in total, before treating the
            // start as failed.
            while (handle == IntPtr.Zero && counter < 30) {
                await Task.Delay(100);
                handle = Utilities.FindWindow(null, title);
                counter++;
            }
            if (handle == IntPtr.Zero) {
                WebcamHide(false);
                SignalError(App.statusSocket);
            } else {
                // Changes a window attribute of the player with fixed values, then calls
                // SetForegroundWindow on the shell window handle before reporting success.
                Utilities.SetWindowLong(handle, -20, 0x08000000);
                Utilities.SetForegroundWindow(Utilities.GetShellWindow());
                SignalSuccess(App.statusSocket);
            }
        }

        /// <summary>
        /// Starts the Webcam helper with positional arguments: index, x, y, width, height, quoted
        /// background, threshold. The helper signals readiness or failure by creating marker files
        /// in the temp folder.
        /// </summary>
        public static async void WebcamShowNew(int deviceIndex, int x, int y, int width, int height, string background, double threshold = 0.9) {
            string arguments = $"{deviceIndex} {x} {y} {width} {height} \"{EscapeArgument(background)}\" {threshold}";
            if (App.DEBUG) System.Windows.Forms.MessageBox.Show(arguments);

            try {
                WebcamHide(false);
                string tempFileError = Path.GetTempPath() + "_SNAPTOOLS_WEBCAM_ERROR";
                string tempFileReady = Path.GetTempPath() + "_SNAPTOOLS_WEBCAM_READY";
                // Stale markers from an earlier run are removed first, so they cannot be mistaken
                // for this run's answer.
                if (File.Exists(tempFileError)) File.Delete(tempFileError);
                if (File.Exists(tempFileReady)) File.Delete(tempFileReady);

                Logger.Log($"SnapToolsWPF.overlay.video.FFmpeg.WebcamShow: {WEBCAM_EXE_PATH} {arguments}", false);
                webcamProcess = new Process();
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = WEBCAM_EXE_PATH,
                    Arguments = arguments,
                    CreateNoWindow = true
                };
                psi.RedirectStandardInput = true;
                webcamProcess.StartInfo = psi;
                webcamProcess.Start();

                Utilities.SetForegroundWindow(Utilities.GetShellWindow());

                // The current context is captured here because, inside Task.Run,
                // SynchronizationContext.Current belongs to the pool thread. Signals are posted
                // back to the caller's context.
                var context = System.Threading.SynchronizationContext.Current;
                // A local copy keeps the poll tied to this process, even if a later call replaces
                // webcamProcess.
                Process process = webcamProcess;
                Task.Run(async () => {
                    // Polls until the helper is ready, reports an error or exits.
                    while (true) {
                        System.Threading.Thread.Sleep(100);
                        if (File.Exists(tempFileError)) {
                            File.Delete(tempFileError);
                            context.Post(_ => SignalError(App.statusSocket), null);
                            return;
                        } else if (File.Exists(tempFileReady)) {
                            break;
                        } else if (process.HasExited) {
                            return;
                        }
                    }
                    File.Delete(tempFileReady);

                    context.Post(_ => {
                        SignalSuccess(App.statusSocket);
                    }, null);
                });
            } catch (Exception e) {
                // Failures while starting the helper or handling the markers are logged, any
                // process is killed, and an error is reported.
                Logger.Log($"SnapToolsWPF.overlay.video.FFmpeg.WebcamShow: {WEBCAM_EXE_PATH} {arguments}; {e.Message}", false);
                WebcamHide(false);
                SignalError(App.statusSocket);
            }
        }
    }
}
