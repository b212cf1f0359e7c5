/*
 * Records whatever the default output device plays, via WASAPI loopback, into a WAV file at
 * filePath. Start first loops a Silence.wav file from the working directory. A pool task then
 * creates the writer, hooks DataAvailable and RecordingStopped and starts capture, while the
 * caller pumps messages until taskComplete is set or 2000 ms pass. Stop halts the silence, clears
 * the flag and stops capture. It then waits for RecordingStopped to dispose the writer and capture
 * object and set the flag again.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SnapToolsWPF.utils;
using System.Diagnostics;
using System.Media;
using System.Windows.Forms;

namespace SnapToolsWPF.overlay.video.naudio;

class NAudioLoopbackCaptureProcess : CaptureProcess
{
    private bool taskComplete;
   
    private static readonly int TIMEOUT = 2000;

    /// <summary>
    /// The sound location is fixed in the constructor. If that file cannot be loaded, PlayLooping
    /// throws and Start's outer catch returns false.
    /// </summary>
    readonly SoundPlayer soundPlayer = new SoundPlayer();

    /// <summary>
    /// Created with the instance and disposed when recording stops, so each instance can record
    /// only once.
    /// </summary>
    private WasapiLoopbackCapture wasapiLoopbackCapture = new WasapiLoopbackCapture();

    public NAudioLoopbackCaptureProcess(string filePath)
    {
        Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioLoopbackCaptureProcess.New: " + filePath);
        this.filePath = filePath;
        soundPlayer.SoundLocation = Utilities.GetCurrentWorkingDirectory() + "\\Silence.wav";
        // Same 16-bit PCM request as the microphone recorder: sample rate, bit depth, then channel
        // count.
        wasapiLoopbackCapture.WaveFormat = new WaveFormat(ffmpeg.FFmpeg.AUDIO_BITRATE, 16, ffmpeg.FFmpeg.AUDIO_CHANNELS);
    }

    public override void Kill()
    {
        Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioLoopbackCaptureProcess.Kill");
        Stop();
        isRunning = false;
    }

    public override bool Start()
    {
        try
        {
            Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioLoopbackCaptureProcess.Start");

            soundPlayer.PlayLooping(); // Keep Loopback open in case of no sound

            Task.Run(()
                =>
            {
                try
                {
                    WaveFileWriter writer = new WaveFileWriter(filePath, wasapiLoopbackCapture.WaveFormat);

                    wasapiLoopbackCapture.DataAvailable += (s, a) =>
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

                    wasapiLoopbackCapture.RecordingStopped += (s, a) =>
                    {
                        writer.Dispose();
                        writer = null;
                        wasapiLoopbackCapture.Dispose();
                        taskComplete = true;
                    };

                    wasapiLoopbackCapture.StartRecording();

                    // Signals Start as soon as capture has begun; the task itself keeps running in
                    // the loop below.
                    taskComplete = true;

                    // Keeps the worker task alive, pumping messages on the pool thread, until
                    // capture reaches the Stopped state after Stop.
                    while (wasapiLoopbackCapture.CaptureState != CaptureState.Stopped)
                    {
                        Application.DoEvents();
                    }
                }
                catch (Exception e)
                {
                    Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioLoopbackCaptureProcess.Start: " + e.Message);
                }
            });

            Stopwatch stopWatch = Stopwatch.StartNew();

            // If the task's setup throws, the flag is never set, and Start returns false after
            // 2000 ms. isRunning then stays false, so a later Stop does nothing.
            while (!taskComplete)
            {
                Application.DoEvents();

                if (stopWatch.ElapsedMilliseconds > TIMEOUT)
                    return false;
            }

            isRunning = true;

            return true;
        }
        catch (Exception e)
        {
            Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioLoopbackCaptureProcess.Start: " + e.Message);
            return false;
        }
    }

    public override bool Stop()
    {
        if (isRunning)
        {
            try
            {
                Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioLoopbackCaptureProcess.Stop");
                // Halts the looping silence started in Start before capture is told to end.
                soundPlayer.Stop();
                taskComplete = false;

                wasapiLoopbackCapture.StopRecording();

                // Pumps messages until RecordingStopped has disposed the writer; unlike Start,
                // this wait has no timeout.
                while (!taskComplete)
                {
                    Application.DoEvents();
                }

                isRunning = false;

                return true;
            }
            catch (Exception e)
            {
                Logger.Log("SnapToolsWPF.overlay.video.naudio.NAudioLoopbackCaptureProcess.Stop: " + e.Message);
                return false;
            }
        }

        return true;
    }
}
