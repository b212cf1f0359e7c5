/*
 * Records a named WASAPI capture device into a WAV file at filePath. Start hands setup to a pool
 * task, which opens a WaveFileWriter and wires DataAvailable to append each buffer and
 * RecordingStopped to dispose the writer and device. Meanwhile the calling thread pumps Windows
 * messages until the task sets taskComplete or 2000 ms pass. Stop reuses that flag: it clears it,
 * requests a stop and pumps until RecordingStopped sets it again. The device is created only in
 * the constructor and disposed when recording stops, so an instance records once.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SnapToolsWPF.utils;
using System.Diagnostics;
using System.Windows.Forms;

namespace SnapToolsWPF.overlay.video.naudio;

class NAudioCaptureProcess : CaptureProcess
{
    private WasapiCapture captureDevice;

    /// <summary>
    /// Handshake flag shared by the worker task, the RecordingStopped callback and the waiting
    /// loops in Start and Stop.
    /// </summary>
    private bool taskComplete;

    private static readonly int TIMEOUT = 2000;

    public NAudioCaptureProcess(string deviceName, string filePath)
    {
        Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioCaptureProcess.New: " + filePath);
        this.filePath = filePath;
        captureDevice = new WasapiCapture(NAudioUtils.GetCaptureDeviceWASAPI(deviceName));
        // NAudio's WaveFormat takes sample rate, bits per sample and channel count, so capture is
        // requested as 16-bit PCM with the FFmpeg class's rate and channel settings.
        captureDevice.WaveFormat = new WaveFormat(ffmpeg.FFmpeg.AUDIO_BITRATE, 16, ffmpeg.FFmpeg.AUDIO_CHANNELS);
    }

    public override void Kill()
    {
        Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioCaptureProcess.Kill");
        Stop();
        isRunning = false;
    }

    public override bool Start()
    {
        try
        {
            Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioCaptureProcess.Start");
            Task.Run(()
                =>
            {
                try
                {
                    WaveFileWriter writer = new WaveFileWriter(filePath, captureDevice.WaveFormat);

                    captureDevice.DataAvailable += (s, a) =>
                    {
                        try
                        {
                            writer.Write(a.Buffer, 0, a.BytesRecorded);
                        }
                        catch (Exception e)
                        {
                            Logger.Log(e.Message);
                        }
                    };

                    captureDevice.RecordingStopped += (s, a) =>
                    {
                        // Runs only after capture has ended, so the writer is closed and its WAV
                        // header completed before taskComplete releases Stop.
                        writer.Dispose();
                        writer = null;
                        captureDevice.Dispose();
                        taskComplete = true;
                    };

                    captureDevice.StartRecording();

                    // Set only after StartRecording returned. If anything above throws, the flag
                    // stays false and Start gives up after TIMEOUT.
                    taskComplete = true;
                }
                catch (Exception e)
                {
                    Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioCaptureProcess.Start: " + e.Message);
                }
            });

            Stopwatch stopWatch = Stopwatch.StartNew();

            while (!taskComplete)
            {
                // Keeps the UI message queue moving while waiting. If setup never signals, Start
                // returns false once more than 2000 ms have passed, leaving isRunning false.
                Application.DoEvents();

                if (stopWatch.ElapsedMilliseconds > TIMEOUT)
                    return false;
            }

            isRunning = true;

            return true;
        }
        catch (Exception e)
        {
            Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioCaptureProcess.Start: " + e.Message);
            return false;
        }
    }

    public override bool Stop()
    {
        // Without a successful Start, this is a no-op that reports success.
        if (isRunning)
        {
            try
            {
                Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioCaptureProcess.Stop");
                taskComplete = false;

                captureDevice.StopRecording();

                while (!taskComplete)
                {
                    Application.DoEvents();
                }

                isRunning = false;

                return true;
            }
            catch (Exception e)
            {
                Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioCaptureProcess.Stop: " + e.Message);
                return false;
            }
        }

        return true;
    }
}
