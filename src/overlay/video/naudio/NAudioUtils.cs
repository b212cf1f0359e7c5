/*
 * Lists and resolves audio capture devices through two NAudio APIs: WaveIn by device index and
 * WASAPI Core Audio by active capture endpoint. Both match by display name, so names from the list
 * functions can be looked up again later. It also measures WAV length with WaveFileReader.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SnapToolsWPF.utils;
using System.Collections.Generic;

namespace SnapToolsWPF.overlay.video.naudio;

class NAudioUtils
{
    public static List<string> GetCaptureDevicesWaveIn()
    {
        List<string> output = [];

        for (int i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            output.Add(WaveInEvent.GetCapabilities(i).ProductName);
        }

        return output;
    }

    public static int GetCaptureDeviceWaveInNumber(string deviceName)
    {
        for (int i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            if (WaveInEvent.GetCapabilities(i).ProductName == deviceName)
                return i;
        }

        // -1 means no WaveIn device has exactly this product name; the match is case-sensitive and
        // the first match wins.
        return -1;
    }

    public static MMDevice GetCaptureDeviceWASAPI(string deviceName)
    {
        MMDeviceEnumerator enumerator = new MMDeviceEnumerator();

        var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);

        foreach (var device in devices)
        {
            if (device.FriendlyName == deviceName)
                return device;
        }

        // Returns null when no active capture endpoint has exactly this friendly name.
        return null;
    }

    public static List<string> GetCaptureDevicesWASAPI()
    {
        List<string> output = [];

        using MMDeviceEnumerator enumerator = new MMDeviceEnumerator();

        var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);

        foreach (var device in devices)
        {
            output.Add(device.FriendlyName);
            // Only the name is kept, so each enumerated device is disposed right away.
            device.Dispose();
        }

        return output;
    }

    public static int GetDuration(string filePath)
    {
        Logger.Log("SnapToolsWPF.overlay.naudio.NAudioUtils.GetDuration: " + filePath);

        WaveFileReader reader = new WaveFileReader(filePath);

        // Rounds to the nearest whole millisecond before the int cast, so 1234.6 ms becomes 1235.
        double duration = Math.Round(reader.TotalTime.TotalMilliseconds);
        reader.Close();

        return (int) duration;
    }
}
