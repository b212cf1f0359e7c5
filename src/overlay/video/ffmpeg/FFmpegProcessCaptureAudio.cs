/*
 * Builds and runs ffmpeg commands that record a DirectShow audio device to a file, mix several
 * files into one, and delay or cut the start of a file. Mix, Pad and Trim each log the command,
 * start ffmpeg through FFmpeg.CreateProcess and block until it exits. Pad and Trim write a new
 * file, delete the input once ffmpeg succeeds, and return whichever path the caller should keep
 * using.
 */
using System;
using System.Collections.Generic;
using System.IO;

using SnapToolsWPF.settings;
using SnapToolsWPF.utils;

namespace SnapToolsWPF.overlay.video.ffmpeg {
    class FFmpegProcessCaptureAudio : FFmpegCaptureProcess {
        /// <summary>
        /// Samples are stored as 16-bit little-endian PCM, and -y lets ffmpeg overwrite an existing
        /// file at filePath.
        /// </summary>
        public FFmpegProcessCaptureAudio(string deviceName, string filePath) : base($"-f dshow -i audio=\"{deviceName}\" -c:a pcm_s16le -sample_rate {FFmpeg.AUDIO_BITRATE} -channels {FFmpeg.AUDIO_CHANNELS} -y \"{filePath}\"") {
            this.filePath = filePath;
        }

        /// <summary>
        /// Each input gets its own -i and amix takes the list count, so inputs a and b give -i "a"
        /// -i "b" with amix=inputs=2.
        /// </summary>
        public static void Mix(List<string> inputFilePaths, string outputFilePath) {
            string arguments = "";
            foreach (string filePath in inputFilePaths) {
                arguments += "-hide_banner -i \"" + filePath + "\" ";
            }
            arguments += $"-filter_complex amix=inputs={inputFilePaths.Count} -y \"{outputFilePath}\"";

            Logger.Log("SnapToolsWPF.overlay.video.ffmpeg.FFmpegProcessCaptureAudio.Mix: " + FFmpeg.FFMPEG_EXE_PATH + " " + arguments);
            using System.Diagnostics.Process ffmpegProcess = FFmpeg.CreateProcess(FFmpeg.FFMPEG_EXE_PATH, arguments);
            ffmpegProcess.WaitForExit();
        }

        public static string Pad(string filePath, int millis) {
            // The suffix is appended to the whole path, so "x.wav" becomes "x.wav_p" followed by
            // the audio extension.
            string outputFilePath = filePath + "_p" + FFmpeg.EXTENSION_AUDIO;
            // adelay takes one delay per channel, so millis is given twice, e.g. adelay=500|500,
            // to shift the first two channels equally.
            string command = $"-hide_banner -i \"{filePath}\" -af \"adelay={millis}|{millis}\" -y \"{outputFilePath}\"";

            Logger.Log("SnapToolsWPF.overlay.video.ffmpeg.FFmpegProcessCaptureAudio.Pad: " + FFmpeg.FFMPEG_EXE_PATH + " " + command);
            using System.Diagnostics.Process ffmpegProcess = FFmpeg.CreateProcess(FFmpeg.FFMPEG_EXE_PATH, command);
            ffmpegProcess.WaitForExit();

            // A failed run keeps the original, which is used unpadded.
            if (ffmpegProcess.ExitCode != 0) {
                Logger.Log("ERROR: SnapToolsWPF.overlay.video.ffmpeg.FFmpegProcessCaptureAudio.Pad: ffmpeg exited with code " + ffmpegProcess.ExitCode);
                return filePath;
            }

            // A failed delete is only logged; the padded file is still returned and the original
            // stays on disk.
            try {
                File.Delete(filePath);
            } catch (Exception e) {
                Logger.Log("ERROR: SnapToolsWPF.overlay.video.ffmpeg.FFmpegProcessCaptureAudio.Pad: Unable to delete '" + filePath + "'; " + e.Message);
            }
            return outputFilePath;
        }

        public static string Trim(string filePath, int millis) {
            // Rounds to tenths of a second: 1234 ms gives 1.2.
            double seconds = Math.Round(millis / 1000.0, 1);
            string outputFilePath = filePath + "_t" + FFmpeg.EXTENSION_AUDIO;
            // ToString follows the current culture, which may write 1,2 where ffmpeg needs 1.2;
            // seeking before -i with -c:a copy cuts without re-encoding.
            string command = $"-hide_banner -ss {seconds.ToString().Replace(",", ".")} -i \"{filePath}\" -c:a copy -y \"{outputFilePath}\"";

            Logger.Log("SnapToolsWPF.overlay.video.ffmpeg.FFmpegProcessCaptureAudio.Trim: " + FFmpeg.FFMPEG_EXE_PATH + " " + command);
            using System.Diagnostics.Process ffmpegProcess = FFmpeg.CreateProcess(FFmpeg.FFMPEG_EXE_PATH, command);
            ffmpegProcess.WaitForExit();

            // A failed run keeps the original, which is used untrimmed.
            if (ffmpegProcess.ExitCode != 0) {
                Logger.Log("ERROR: SnapToolsWPF.overlay.video.ffmpeg.FFmpegProcessCaptureAudio.Trim: ffmpeg exited with code " + ffmpegProcess.ExitCode);
                return filePath;
            }

            try {
                File.Delete(filePath);
            } catch (Exception e) {
                Logger.Log("ERROR: SnapToolsWPF.overlay.video.ffmpeg.FFmpegProcessCaptureAudio.Trim: Unable to delete '" + filePath + "'; " + e.Message);
            }

            return outputFilePath;
        }
    }
}
