/*
 * Wraps one ffmpeg capture process behind the CaptureProcess start, stop and kill steps that
 * FFmpegCapture calls. Start launches ffmpeg minimized and waits for its window. Stop asks ffmpeg
 * to quit through a 'q' key press so it can finish its output file, and Kill ends it at once.
 * GetDuration reads a media file's length with ffprobe for audio alignment.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using SnapToolsWPF.utils;

namespace SnapToolsWPF.overlay.video.ffmpeg
{
    class FFmpegCaptureProcess : CaptureProcess
    {
        /// <summary>
        /// Extended style given to ffmpeg's window, which keeps it off the taskbar.
        /// </summary>
        private const int WS_EX_TOOLWINDOW = 0x80;

        private static readonly int TIMEOUT = 5000;

        private Process captureProcess;
        private string arguments;

        /// <summary>
        /// Only prepares the process; nothing runs until Start. The minimized shell launch gives
        /// ffmpeg a window whose handle Start and Stop use.
        /// </summary>
        public FFmpegCaptureProcess(string arguments)
        {
            this.arguments = arguments;

            Logger.Log(typeof(FFmpegCaptureProcess) + ".New: " + FFmpeg.FFMPEG_EXE_PATH + " " + arguments);

            ProcessStartInfo info = new()
            {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Minimized,
                FileName = FFmpeg.FFMPEG_EXE_PATH,
                Arguments = arguments
            };

            captureProcess = new() { StartInfo = info };
            captureProcess.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Runs ffprobe and parses the 'Duration:' value from its error output. Example: 'Duration:
        /// 00:01:02.35,' gives '00:01:02.35', then '00:01:02.350', which parses to 62 350 ms.
        /// Returns -1 when the text is missing or does not parse, including for durations of 24
        /// hours or more.
        /// </summary>
        public static int GetDuration(string filePath)
        {
            string arguments = "-hide_banner \"" + filePath + "\"";

            Logger.Log(typeof(FFmpegCaptureProcess) + ".GetDuration: " + FFmpeg.FFPROBE_EXE_PATH + " " + arguments);
            
            using Process p = new();

            ProcessStartInfo info = new()
            {
                UseShellExecute = false,
                FileName = FFmpeg.FFPROBE_EXE_PATH,
                Arguments = arguments,
                CreateNoWindow = true,
                RedirectStandardError = true,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };

            p.StartInfo = info;
            p.EnableRaisingEvents = true;
            p.Start();

            string output = p.StandardError.ReadToEnd();

            p.WaitForExit();

            try
            {
                int start = output.IndexOf("Duration:") + ("Duration:").Length;
                
                return GetMillis(DateTime.Parse(output.Substring(start, output.IndexOf(",", start) - start).Trim() + "0"));
            }
            catch (Exception)
            {
                Logger.Log("ERROR: " + typeof(FFmpegCaptureProcess) + ".GetDuration: " + FFmpeg.FFPROBE_EXE_PATH + " " + arguments + ";\n" + output);
                
                return -1;
            }
       }

        /// <summary>
        /// Uses only the time of day: 1:02:03.450 gives 3 600 000 + 120 000 + 3 000 + 450 = 3 723
        /// 450 ms; the largest value, just under 24 hours, fits in an int.
        /// </summary>
        private static int GetMillis(DateTime time)
        {
            int h = time.Hour * 60 * 60 * 1000;
            int m = time.Minute * 60 * 1000;
            int s = time.Second * 1000;

            return h + m + s + time.Millisecond;
        }

        /// <summary>
        /// Clears isRunning first so a later Stop does nothing, then terminates ffmpeg and waits
        /// for it.
        /// </summary>
        public override void Kill()
        {
            if (captureProcess != null)
            {
                Logger.Log(typeof(FFmpegCaptureProcess) + ".Kill: " + FFmpeg.FFMPEG_EXE_PATH + " " + arguments);

                isRunning = false;

                captureProcess.Kill();
                captureProcess.WaitForExit();
            }
        }

        /// <summary>
        /// Returns false if ffmpeg has exited right after launch or its window has not appeared
        /// within TIMEOUT; isRunning is set only on success.
        /// </summary>
        public override bool Start()
        {
            if (captureProcess != null)
            {
                Logger.Log(typeof(FFmpegCaptureProcess) + ".Start: " + FFmpeg.FFMPEG_EXE_PATH + " " + arguments);

                captureProcess.Start();

                if (captureProcess.HasExited)
                {
                    return false;
                }

                Stopwatch stopWatch = Stopwatch.StartNew();

                // Fails when ffmpeg exits or its window does not appear in time.
                while (Utilities.SetWindowLong(captureProcess.MainWindowHandle, Utilities.GWL_EXSTYLE, WS_EX_TOOLWINDOW) == 0)
                {
                    // Pumps window messages on this thread while waiting.
                    Application.DoEvents();

                    if (captureProcess.HasExited || stopWatch.ElapsedMilliseconds > TIMEOUT)
                        return false;
                }

                isRunning = true;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Posts a 'q' key down and up to ffmpeg's window, which ffmpeg reads as a quit request,
        /// and waits without a timeout for it to exit. A process that was never started or was
        /// killed counts as stopped; an exception is logged and returns false.
        /// </summary>
        public override bool Stop()
        {
            if (captureProcess != null)
            {
                if (isRunning)
                {
                    try
                    {
                        Logger.Log(typeof(FFmpegCaptureProcess) + ".Stop: " + FFmpeg.FFMPEG_EXE_PATH + " " + arguments);

                        Utilities.PostMessage(captureProcess.MainWindowHandle, Utilities.WM_KEYDOWN, Keys.Q, 0);
                        Utilities.PostMessage(captureProcess.MainWindowHandle, Utilities.WM_KEYUP, Keys.Q, 0);
                        captureProcess.WaitForExit();

                        isRunning = false;

                        return true;
                    }
                    catch(Exception ex)
                    {
                        Logger.Log("ERROR: " + typeof(FFmpegCaptureProcess) + ".Stop: " + FFmpeg.FFMPEG_EXE_PATH + " " + arguments + "; " + ex.Message);
                        return false;
                    }
                }

                return true;
            }

            return false;
        }
    }
}
