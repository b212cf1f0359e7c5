using System;
using System.Collections.Generic;
using System.IO;

using SnapToolsWPF.settings;
using SnapToolsWPF.utils;

namespace SnapToolsWPF.overlay.video.ffmpeg {
    class FFmpegProcessCaptureAudio : FFmpegCaptureProcess {
        public FFmpegProcessCaptureAudio(string deviceName, string filePath) : base($"-f dshow -i audio=\"{deviceName}\" -c:a pcm_s16le -sample_rate {FFmpeg.AUDIO_BITRATE} -channels {FFmpeg.AUDIO_CHANNELS} -y \"{filePath}\"") {
            this.filePath = filePath;
        }

        public static void Mix(List<string> inputFilePaths, string outputFilePath) {
            string sb = "";
            foreach (string filePath in inputFilePaths) {
                sb += "-hide_banner -i \"" + filePath + "\" ";
            }
            sb += $"-filter_complex amix=inputs={inputFilePaths.Count} -y \"{outputFilePath}\"";

            Logger.Log("SnapToolsWPF.overlay.video.ffmpeg.FFmpegProcessCaptureAudio.Merge: " + FFmpeg.FFMPEG_EXE_PATH + " " + sb);
            using System.Diagnostics.Process ffmpegProcess = FFmpeg.CreateProcess(FFmpeg.FFMPEG_EXE_PATH, sb);
            ffmpegProcess.WaitForExit();
        }

        public static string Pad(string filePath, int millis) {
            string outputFilePath = filePath + "_p" + FFmpeg.EXTENSION_AUDIO;
            string command = $"-hide_banner -i \"{filePath}\" -af \"adelay={millis}|{millis}\" -y \"{outputFilePath}\"";

            Logger.Log("SnapToolsWPF.overlay.video.ffmpeg.FFmpegProcessCaptureAudio.Pad: " + FFmpeg.FFMPEG_EXE_PATH + " " + command);
            using System.Diagnostics.Process ffmpegProcess = FFmpeg.CreateProcess(FFmpeg.FFMPEG_EXE_PATH, command);
            ffmpegProcess.WaitForExit();

            // A failed run keeps the original, which is used unpadded.
            if (ffmpegProcess.ExitCode != 0) {
                Logger.Log("ERROR: SnapToolsWPF.overlay.video.ffmpeg.FFmpegCaptureProcessAudio.Pad: ffmpeg exited with code " + ffmpegProcess.ExitCode);
                return filePath;
            }

            try {
                File.Delete(filePath);
            } catch (Exception e) {
                Logger.Log("ERROR: SnapToolsWPF.overlay.video.ffmpeg.FFmpegCaptureProcessAudio.Pad: Unable to delete '" + filePath + "'; " + e.Message);
            }
            return outputFilePath;
        }

        public static string Trim(string filePath, int millis) {
            double seconds = Math.Round(millis / 1000.0, 1);
            string outputFilePath = filePath + "_t" + FFmpeg.EXTENSION_AUDIO;
            string command = $"-hide_banner -ss {seconds.ToString().Replace(",", ".")} -i \"{filePath}\" -c:a copy -y \"{outputFilePath}\"";

            Logger.Log("SnapToolsWPF.overlay.video.ffmpeg.FFmpegProcessCaptureAudio.Trim: " + FFmpeg.FFMPEG_EXE_PATH + " " + command);
            using System.Diagnostics.Process ffmpegProcess = FFmpeg.CreateProcess(FFmpeg.FFMPEG_EXE_PATH, command);
            ffmpegProcess.WaitForExit();

            // A failed run keeps the original, which is used untrimmed.
            if (ffmpegProcess.ExitCode != 0) {
                Logger.Log("ERROR: SnapToolsWPF.overlay.video.ffmpeg.FFmpegCaptureProcessAudio.Trim: ffmpeg exited with code " + ffmpegProcess.ExitCode);
                return filePath;
            }

            try {
                File.Delete(filePath);
            } catch (Exception e) {
                Logger.Log("ERROR: SnapToolsWPF.overlay.video.ffmpeg.FFmpegCaptureProcessAudio.Trim: Unable to delete'" + filePath + "'; " + e.Message);
            }

            return outputFilePath;
        }
    }
}
