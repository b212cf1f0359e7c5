/*
 * Records one segment of a screen recording as separate files: a video of the region through
 * ffmpeg, optionally the system audio, and one file per audio input device. Start launches them in
 * that order, so index 0 of the process list is the video. Stop ends them all, and Assemble then
 * aligns each audio file's length to the video, mixes several tracks into one and muxes the result
 * into the segment file at filePath. With autoTerminate set, Start also watches the region and
 * stops the whole recording once it stays unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using SnapToolsWPF.overlay.selection;
using SnapToolsWPF.overlay.video.naudio;
using SnapToolsWPF.utils;

namespace SnapToolsWPF.overlay.video.ffmpeg
{
    class FFmpegCapture
    {
        /// <summary>
        /// Consecutive unchanged comparisons, about one per second, after which auto-terminate
        /// stops the recording.
        /// </summary>
        private static readonly int DUPLICATES_THRESHOLD = 10;

        /// <summary>
        /// Merged segment file: the '_c' path, or the raw video file after Assemble when no audio
        /// was recorded. FFmpeg joins and deletes segments by it.
        /// </summary>
        public string filePath;

        private FFmpeg.Settings settings;
        /// <summary>
        /// Every file name of this segment starts with this value, milliseconds since the DateTime
        /// epoch after an underscore, followed by '_v', '_a', '_a0' and so on.
        /// </summary>
        private string uid = "_" + (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);

        /// <summary>
        /// Video first, then audio; Assemble relies on that order.
        /// </summary>
        private List<CaptureProcess> ffmpegCaptureProcesses = [];

        private bool running;

        public FFmpegCapture(FFmpeg.Settings settings)
        {
            Logger.Log(typeof(FFmpegCapture) + ".New: " + JsonSerializer.Serialize(settings));

            this.settings = settings;

            filePath = settings.outputFolder + "\\" + uid + "_c" + FFmpeg.EXTENSION_VIDEO;
        }

        /// <summary>
        /// With only video, the video file becomes the segment file. Otherwise each audio file is
        /// padded or trimmed to the video's duration, two or more are mixed into one temporary
        /// track, and ffmpeg copies the video and audio streams into filePath. Returns false if a
        /// duration cannot be read or ffmpeg fails.
        /// </summary>
        public bool Assemble()
        {
            if (ffmpegCaptureProcesses.Count > 1)
            {
                int captureDuration = FFmpegCaptureProcess.GetDuration(ffmpegCaptureProcesses[0].filePath);

                Logger.Log("... duration = " + captureDuration + "ms");

                if (captureDuration == -1)
                {
                    Logger.Log("ERROR: " + typeof(FFmpegCapture) + ".Assemble: Unable to determine file duration");
                    return false;
                }

                for (int i = 1; i < ffmpegCaptureProcesses.Count; i++)
                {
                    CaptureProcess p = ffmpegCaptureProcesses[i];

                    int audioDuration = FFmpegCaptureProcess.GetDuration(p.filePath);

                    Logger.Log("... duration = " + audioDuration + "ms");

                    if (audioDuration == -1)
                    {
                        Logger.Log("ERROR: " + typeof(FFmpegCapture) + ".Assemble: Unable to determine file duration");
                        return false;
                    }

                    // Example: video of 10 000 ms and audio of 9 800 ms give 200, so the audio is
                    // padded by 200 ms; audio of 10 300 ms gives -300 and is trimmed by 300 ms;
                    // equal lengths change nothing.
                    int delay = captureDuration - audioDuration;

                    Logger.Log("... found " + delay + "ms delay between audio and video data");

                    if (delay > 0)
                    {
                        Logger.Log("... padding audio by " + delay + "ms");

                        // The returned path replaces the old one so the mix, the mux and Clean use
                        // the adjusted file.
                        p.filePath = FFmpegProcessCaptureAudio.Pad(p.filePath, delay);
                    }
                    else if (delay < 0)
                    {
                        delay = Math.Abs(delay);

                        Logger.Log("... trimming audio by " + delay + "ms");

                        p.filePath = FFmpegProcessCaptureAudio.Trim(p.filePath, delay);
                    }
                }

                string arguments = " -hide_banner";

                string outputFilePath = "";

                // More than two processes means at least two audio files; with one, it is used as
                // is.
                if (ffmpegCaptureProcesses.Count > 2)
                {
                    outputFilePath = settings.outputFolder + "\\" + uid + "_a_all" + FFmpeg.EXTENSION_AUDIO;

                    List<string> filePaths = [];

                    for (int i = 1; i < ffmpegCaptureProcesses.Count; i++)
                    {
                        filePaths.Add(ffmpegCaptureProcesses[i].filePath);
                    }

                    FFmpegProcessCaptureAudio.Mix(filePaths, outputFilePath);

                    arguments += " -i \"" + ffmpegCaptureProcesses[0].filePath + "\" -i \"" + outputFilePath + "\" ";
                }
                else
                {
                    arguments += " -i \"" + ffmpegCaptureProcesses[0].filePath + "\" -i \"" + ffmpegCaptureProcesses[1].filePath + "\" ";
                }

                // -c copy keeps both streams without re-encoding and -y overwrites an earlier
                // segment file.
                arguments += "-c copy -y \"" + filePath + "\"";

                Logger.Log(typeof(FFmpegCapture) + ".Assemble: " + FFmpeg.FFMPEG_EXE_PATH + " " + arguments);

                using Process ffmpegProcess = new() {
                    StartInfo = new()
                    {
                        FileName = FFmpeg.FFMPEG_EXE_PATH,
                        Arguments = arguments,
                        CreateNoWindow = true
                    }
                };

                ffmpegProcess.Start();
                ffmpegProcess.WaitForExit();

                // The temporary mix is removed whatever ffmpeg's exit code.
                if (outputFilePath.Length > 0 && File.Exists(outputFilePath))
                {
                    try
                    {
                        File.Delete(outputFilePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("ERROR: " + typeof(FFmpegCapture) + ".Assemble: Unable to delete '" + outputFilePath + "'; " + ex.Message);
                    }
                }

                if (ffmpegProcess.ExitCode != 0)
                {
                    Logger.Log("ERROR: " + typeof(FFmpegCapture) + ".Assemble: ffmpeg exited with code " + ffmpegProcess.ExitCode);
                    return false;
                }

                // Source files are removed only after a successful mux.
                Clean();

                return true;
            }

            filePath = ffmpegCaptureProcesses[0].filePath;

            return true;
        }

        private void Clean()
        {
            foreach (CaptureProcess c in ffmpegCaptureProcesses)
            {
                if (File.Exists(c.filePath))
                {
                    try
                    {
                        File.Delete(c.filePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("ERROR: " + typeof(FFmpegCapture) + ".Clean: Unable to delete '" + c.filePath + "'; " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Ends every process at once and deletes their files; FFmpeg.Abort calls it.
        /// </summary>
        public void Kill()
        {
            foreach (CaptureProcess c in ffmpegCaptureProcesses)
            {
                c.Kill();
            }

            Clean();
        }

        /// <summary>
        /// Launches in list order; at the first failure the whole recording is aborted through
        /// FFmpeg.Abort, which also kills the processes already started, and no more are launched.
        /// </summary>
        public void Start()
        {
            string videoUid = uid + "_v";

            FFmpegProcessCaptureVideo videoProcess = new(settings.x, settings.y, settings.width, settings.height,
                                                         settings.outputFolder + "\\" + videoUid + FFmpeg.EXTENSION_VIDEO, settings.fps);

            ffmpegCaptureProcesses.Add(videoProcess);

            if (settings.captureSystemAudio)
            {
                NAudioLoopbackCaptureProcess systemProcess = new(settings.outputFolder + "\\" + uid + "_a" + FFmpeg.EXTENSION_AUDIO);

                ffmpegCaptureProcesses.Add(systemProcess);
            }

            for (int i = 0; i < settings.audioInputDeviceNames.Count; i++)
            {
                NAudioCaptureProcess audioProcess = new(settings.audioInputDeviceNames[i], settings.outputFolder + "\\" + uid + "_a" + i + FFmpeg.EXTENSION_AUDIO);

                ffmpegCaptureProcesses.Add(audioProcess);
            }

            bool hasErrors = false;

            foreach (CaptureProcess p in ffmpegCaptureProcesses)
            {
                if (!p.Start())
                {
                    hasErrors = true;
                    Overlay.OnFFmpegMessage(FFmpeg.Abort("ERROR: " + typeof(FFmpegCapture) + ".Start: Unable to launch capture process for '" + p.filePath + "'"), App.dataSocket);
                    break;
                }
            }

            if (!hasErrors && settings.autoTerminate)
            {
                running = true;

                // Each pass takes two screenshots of the region 500 ms apart; an identical pair
                // raises the count and any change resets it. Ten identical passes in a row,
                // roughly ten seconds, call Overlay.Stop once and end the loop.
                Task.Run(() =>
                {
                    int duplicateCount = 0;

                    while (running)
                    {
                        Thread.Sleep(500);

                        System.Drawing.Bitmap bitmap1 = Utilities.Capture(settings.x, settings.y, settings.width, settings.height);

                        Thread.Sleep(500);
                        
                        System.Drawing.Bitmap bitmap2 = Utilities.Capture(settings.x, settings.y, settings.width, settings.height);

                        bool isDuplicate = Utilities.CompareBitmapsFast(bitmap1, bitmap2);

                        bitmap1.Dispose();
                        bitmap2.Dispose();

                        if (isDuplicate)
                        {
                            duplicateCount += 1;

                            if (duplicateCount == DUPLICATES_THRESHOLD)
                            {
                                running = false;

                                overlay.selection.Overlay.Stop();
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

        /// <summary>
        /// Ends the auto-terminate loop, then stops the processes in order and returns false at the
        /// first that fails, leaving the later ones unstopped.
        /// </summary>
        public bool Stop()
        {
            running = false;

            foreach (CaptureProcess c in ffmpegCaptureProcesses)
            {
                if (!c.Stop())
                {
                    Logger.Log("ERROR: " + typeof(FFmpegCapture) + ".Stop: Unable to stop capture process for '" + c.filePath + "'");
                    return false;
                }
            }

            return true;
        }
    }
}
