/*
 * Assembles a plain-text diagnostic report from the machine's current state, and reads matching
 * error entries from the Windows event log. Create gathers display bounds, application window
 * data, the chosen capture devices, FFmpeg's capture device list, running process names and WMI
 * data, then joins them under "#" headings. GetErrorLog filters one log source's Error entries by
 * text tokens and keeps only the last few, turning any failure into a line of text instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Management;
using System.Text.Json;
using SnapToolsWPF.overlay.video;

namespace SnapToolsWPF.utils
{
    internal partial class Report
    {
        /*
         * WMI diagnostic info:
         * https://learn.microsoft.com/en-us/windows/win32/cimwin32prov/computer-system-hardware-classes
         * 
         * Reference:
         * https://stackoverflow.com/a/1197481
         * https://stackoverflow.com/a/3798057
        */
        static string[] WMI_KEYS = new string[]
        {
            "Win32_ComputerSystem",
            "Win32_Processor",
            "Win32_VideoController",
            "Win32_SoundDevice",
            "Win32_PrinterSetting",
            "Win32_OperatingSystem"
        };

        /// <summary>
        /// Both device names default to empty, so the report still prints the Audio and Video
        /// lines, with nothing after the colon.
        /// </summary>
        public static string Create(string currentAudioDevice = "", string currentVideoDevice = "")
        {
            string displaysBounds = Utilities.GetDisplaysBounds();
            string applicationWindows = Utilities.GetApplicationWindowsData(true, false, false);
            List<string> runningProcessNames = new List<string>();
            foreach (Process nextProcess in Process.GetProcesses())
            {
                // ProcessName has no extension, so ".exe" is added. The Contains check keeps one
                // line per name however many instances run, which is what "flattened" in the
                // heading refers to.
                string nextProcessName = $"{nextProcess.ProcessName}.exe";
                if (!runningProcessNames.Contains(nextProcessName))
                {
                    runningProcessNames.Add(nextProcessName);
                }
            }
            // Sorting makes the list alphabetical instead of following the order the system
            // returned processes.
            runningProcessNames.Sort();
            StringBuilder runningProcessesData = new StringBuilder();
            foreach (string nextName in runningProcessNames)
            {
                runningProcessesData.AppendLine(nextName);
            }
            // Sections are separated by CRLF blank lines. The outer Trim drops leading and
            // trailing whitespace, including any left at the end of the WMI section.
            return (
            $"{DateTime.Now.ToString()}\r\n" +

            "\r\n" +
            "# DISPLAY BOUNDS\r\n" +
            $"\r\n{displaysBounds}\r\n" +

            "\r\n" +
            "# APPLICATION WINDOWS\r\n" +
            $"\r\n{applicationWindows}\r\n" +

            "\r\n" +
            "# CURRENT CAPTURE DEVICES\r\n" +
            $"\r\nAudio: {currentAudioDevice}\r\nVideo: {currentVideoDevice}\r\n" +

            "\r\n" +
            "# CAPTURE DEVICES (FFMPEG)\r\n" +
            $"\r\n{JsonSerializer.Serialize(FFmpeg.GetCaptureDevices())}\r\n" +

            "\r\n" +
            "# RUNNING PROCESSES (FLATTENED)\r\n" +
            $"\r\n{runningProcessesData.ToString().Trim()}\r\n" +

            "\r\n" +
            "# WINDOWS MANAGEMENT INSTRUMENTATION (WMI)\r\n" +
            $"\r\n{GetWMIData()}"
            ).Trim();
        }

        private static string GetErrorLog(string source, int maxEntries = 5, string[] searchTokens = null)
        {
            StringBuilder errorLog = new StringBuilder();
            try
            {
                using EventLog eventLog = new EventLog { Source = source };
                List<EventLogEntry> errors = new List<EventLogEntry>();
                foreach (EventLogEntry entry in eventLog.Entries)
                {
                    if (entry.EntryType == EventLogEntryType.Error)
                    {
                        bool searchCheck = true;
                        if (searchTokens != null)
                        {
                            foreach (string searchToken in searchTokens)
                            {
                                // Every token must appear in the message, compared
                                // case-sensitively. A null or empty token array lets all Error
                                // entries through.
                                if (entry.Message.IndexOf(searchToken, StringComparison.Ordinal) == -1)
                                {
                                    searchCheck = false;
                                    break;
                                }
                            }
                        }
                        if (searchCheck)
                        {
                            errors.Add(entry);
                        }
                    }
                }
                // Keeps the last maxEntries matches in enumeration order. With 12 matches and
                // maxEntries 5, first is 7 and entries 7 to 11 are written. With 3 matches, first
                // is 0 and all three are written.
                int first = Math.Max(errors.Count - maxEntries, 0);
                for (int i = first; i < errors.Count; i++)
                {
                    EventLogEntry entry = errors[i];
                    errorLog.Append(entry.TimeWritten.ToString()).Append(": ").Append(entry.Message).AppendLine();
                }
            }
            catch (Exception e)
            {
                // Any entries appended before the exception stay in the output, ahead of this
                // error line.
                errorLog.Append($"ERROR: Report.GetErrorLog: {e.Message}").AppendLine().AppendLine();
            }
            return errorLog.ToString().Trim();
        }
    }
}
