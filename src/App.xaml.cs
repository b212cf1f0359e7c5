/*
 * Runs as a child process that takes commands on standard input and answers on standard output.
 * Startup sets DPI awareness, initialises the notification, screenshot and selection overlays and
 * the PrintScreen listener, then starts a background loop that reads one command per line. Each
 * line has the form "<socket> <command> [args]". Replies go through SendString, which prefixes the
 * same socket number so that the parent can route them. Static fields hold state shared with the
 * overlays: the socket for overlay events, which overlay is showing, and the colour and string
 * tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Media;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Windows.Interop;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Net.Sockets;
using System.Drawing.Imaging;
using System.Drawing;
using System.Drawing.Drawing2D;
using static System.Net.Mime.MediaTypeNames;
using System.Text.RegularExpressions;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Globalization;
using Application = System.Windows.Application;
using OverlayNotification = SnapToolsWPF.overlay.Notification;
using OverlayScreenshot = SnapToolsWPF.overlay.screenshot.Overlay;
using SnapToolsWPF.utils;

namespace SnapToolsWPF;
public partial class App: Application
{
    void Application_Startup(object sender, StartupEventArgs e)
    {
        // DPI awareness is set before any overlay is initialised, so the pixel coordinates that
        // commands carry refer to the same pixels that capture and cursor calls use.
        Utilities.SetProcessDpiAwareness(Utilities.PROCESS_DPI_AWARENESS.Process_Per_Monitor_DPI_Aware);
        
        // A single catch covers all four initialisers. If one throws, the ones after it are
        // skipped and a message box shows, but the command loop below still starts.
        try
        {
            OverlayNotification.Init();
            OverlayScreenshot.Init();
            overlay.selection.Overlay.Init();
            keyListener.Add();
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show("Application_Startup: " + exception.Message);
        }

        
        // The loop runs on a thread-pool thread so that the blocking ReadLine never freezes the UI
        // thread. Work on overlay windows is passed back to the UI thread through
        // Dispatcher.Invoke.
        Task.Run(async () =>
        {
            var stdin = Console.OpenStandardInput();
            var reader = new StreamReader(stdin);

            while (true)
            {
                // ReadLine blocks until a whole line arrives and returns null once the parent
                // closes standard input.
                var message = reader.ReadLine();

                if (message != null)
                {
                    // Trimming strips a trailing carriage return or spaces, so "Terminate\r" still
                    // matches the exact comparison below.
                    message = message.Trim();

                    if (message == "Terminate")
                    {
                        reader.Close();

                        // Invoke runs the shutdown on the UI thread and blocks this thread until
                        // it is done. Environment.Exit ends the process with exit code 1 from
                        // inside that delegate.
                        Dispatcher.Invoke(delegate ()
                        {
                            OverlayNotification.Close();
                            OverlayScreenshot.Close();
                            System.Windows.Forms.Application.Exit();
                            Environment.Exit(1);

                        });

                        break;
                    }
                    else try
                    {
                        // The line is split on single spaces. For example, "7 GrabRegion
                        // 10,20,300,200" gives socket 7, command "GrabRegion" and argument
                        // "10,20,300,200". An argument therefore cannot contain a space. Too few
                        // parts or a non-numeric socket throws, and the catch below logs it.
                        string[] data = message.Split(' ');
                        int socket = int.Parse(data[0].Trim());
                        string command = data[1].Trim();

                        // Opens the Windows display-language settings page through "cmd /C start"
                        // with no console window. No reply is written to the socket.
                        if (command == "AddPreferredLanguages")
                        {
                            try
                            {
                                using Process settingsProcess = new Process();
                                ProcessStartInfo settingStartInfo = new ProcessStartInfo();
                                settingStartInfo.CreateNoWindow = true;
                                settingStartInfo.UseShellExecute = false;
                                settingStartInfo.FileName = "cmd.exe";
                                settingStartInfo.Arguments = "/C start ms-settings:regionlanguage-setdisplaylanguage";
                                settingsProcess.StartInfo = settingStartInfo;

                                settingsProcess.Start();
                            }
                            catch (Exception exception)
                            {
                                System.Windows.MessageBox.Show(exception.Message);
                            }
                        }
                        else if (command == "GetApplicationWindowsData")
                        {
                            SendString(socket, (string)Utilities.GetApplicationWindowsData(true));
                        }
                        else if (command == "GetDisplayBounds")
                        {
                            SendString(socket, Utilities.GetDisplaysBounds());
                        }
                        else if (command == "GetDisplayBoundsAtMousePosition")
                        {
                            SendString(socket, (string)Utilities.GetDisplayBoundsAtMousePosition(true));
                        }
                        else if (command == "GetMousePosition")
                        {
                            SendString(socket, Utilities.GetMousePosition());
                        }
                        else if (command == "GetOCRLanguages")
                        {
                            SendString(socket, Utilities.GetOCRLanguages());
                        }
                        else if (command == "GetPreferredLanguages")
                        {
                            SendString(socket, Utilities.GetPreferredLanguages());
                        }
                        else if (command == "GetVirtualScreen")
                        {
                            SendString(socket, (string)Utilities.GetVirtualScreen(true));
                        }
                        else if (command == "GetWindowTitleFromPoint")
                        {
                            // The argument is "x,y". The reply is whatever title Utilities finds
                            // at that screen point.
                            string[] p = data[2].Trim().Split(',');
                            int x = int.Parse(p[0]);
                            int y = int.Parse(p[1]);
                            SendString(socket, Utilities.GetWindowTitleFromPoint(x, y));
                        }
                        else if (command == "GrabRegion")
                        {
                            // The argument is "x,y,width,height". For example, "10,20,300,200"
                            // grabs a 300 by 200 region whose corner is at 10,20.
                            string[] g = data[2].Trim().Split(',');
                            int x = int.Parse(g[0]);
                            int y = int.Parse(g[1]);
                            int width = int.Parse(g[2]);
                            int height = int.Parse(g[3]);
                            SendString(socket, Utilities.GrabRegion(x, y, width, height));
                        }
                        else if (command == "GrabRegionScroll")
                        {
                            // The scroll capture runs in its own task, so the loop keeps reading
                            // commands while it scrolls. Exceptions in this task, including parse
                            // errors, do not reach the catch below. The fifth field is the delay,
                            // and the capture file is Capture.png in the temp folder.
                            Task.Run(async () => {
                                string[] s = data[2].Trim().Split(',');
                                int x = int.Parse(s[0]);
                                int y = int.Parse(s[1]);
                                int width = int.Parse(s[2]);
                                int height = int.Parse(s[3]);
                                int delay = int.Parse(s[4]);
                                SendString(socket, await Utilities.GrabRegionScroll(x, y, width, height, 0, uiLanguageStringsOverlayScreenshot["message_scroll_capture_end_reached"], uiLanguageStringsOverlayScreenshot["message_scroll_capture_limit_reached_repeat"], Path.Join(Path.GetTempPath(), "Capture.png"), delay));
                            });
                        }
                        else if (command == "MoveMouse")
                        {
                            // The argument is "x,y" in absolute screen coordinates, handled the
                            // same way as MoveMouseTo. No reply is sent.
                            string[] xy = data[2].Trim().Split(',');
                            int x = int.Parse(xy[0]);
                            int y = int.Parse(xy[1]);

                            Utilities.SetCursorPos(x, y);
                        }
                        else if (command == "MoveMouseTo")
                        {
                            string[] p = data[2].Trim().Split(',');
                            int x = int.Parse(p[0]);
                            int y = int.Parse(p[1]);

                            Utilities.SetCursorPos(x, y);
                        }
                        else if (command == "PerformOCR")
                        {
                            string[] p = data[2].Trim().Split(',');

                            int x = int.Parse(p[0]);
                            int y = int.Parse(p[1]);
                            int width = int.Parse(p[2]);
                            int height = int.Parse(p[3]);
                            // The fifth field is the OCR language index into
                            // OcrEngine.AvailableRecognizerLanguages; its tag goes to PerformOCRAsync.
                            int lang_index = int.Parse(p[4]);

                            // If the capture returns null, an empty string is sent, so the caller
                            // still gets a reply. An out-of-range language index throws before any
                            // reply and is only logged. Because of the await, the next command
                            // waits until OCR ends.
                            var bitmap = Utilities.Capture(x, y, width, height);
                            string text = bitmap == null ? "" : await Utilities.PerformOCRAsync(bitmap, OcrEngine.AvailableRecognizerLanguages[lang_index].LanguageTag);
                            
                            SendString(socket, text);
                        }
                        else if (command == "PerformOCROnImage")
                        {
                            string imageData = data[2].Trim();
                            // Everything up to the first comma is dropped. For example,
                            // "data:image/png;base64,AAAA" leaves "AAAA". With no comma, IndexOf
                            // gives -1, so the substring starts at 0 and the whole string is kept.
                            imageData = imageData.Substring(imageData.IndexOf(",") + 1);

                            // The language index is a separate fourth field here, not part of a
                            // comma list as in PerformOCR.
                            int lang_index = int.Parse(data[3].Trim());

                            var bytes = Convert.FromBase64String(imageData);
                            var stream = new MemoryStream(bytes) { Position = 0 };
                            var bitmap = (Bitmap)Bitmap.FromStream(stream);

                            string text = bitmap == null ? "" : await Utilities.PerformOCRAsync(bitmap, OcrEngine.AvailableRecognizerLanguages[lang_index].LanguageTag);
                            // The bitmap reads from the stream, so it stays open until OCR is done.
                            stream.Close();

                            SendString(socket, text);
                        }
                        else if (command == "ShowNotification")
                        {
                            // Parsing with the invariant culture accepts a dot on any locale. The
                            // value is scaled by 100, so "2.5" becomes 250, and the cast to int
                            // drops any remaining fraction.
                            var duration = float.Parse(data[3], CultureInfo.InvariantCulture) * 100;
                            Dispatcher.Invoke(delegate ()
                            {
                                // The text arrives URL-escaped, so "Hello%20world" can pass the
                                // space split as one field and is restored here to "Hello world".
                                OverlayNotification.Show(System.Uri.UnescapeDataString(data[2]), (int)duration, socket);
                            });
                        }
                        else if (command == "ShowOverlayScreenshot")
                        {
                            Dispatcher.Invoke(delegate ()
                            {
                                // The socket is stored before the overlay opens, so results and
                                // events from this overlay go back to the socket of the command
                                // that opened it.
                                dataSocket = socket;
                                OverlayScreenshot.Show(data[2]);
                            });
                        }
                    }
                    catch (Exception exception)
                    {
                        // A malformed command is only reported; the loop goes on with the next one.
                        Logger.Log("ERROR: SnapToolsWPF.App: " + message + "; " + exception.Message, true);
                    }

                }
                else
                {
                    // Standard input is closed, so no further command can arrive.
                    break;
                }
            }
        });
    }

    /// <summary>
    /// These are event names sent as the text part of a SendString line. The PrintScreen name is
    /// sent by keyListener on dataSocket.
    /// </summary>
    public const string EVENT_CLIPBOARD_NEW_IMAGE = "ClipboardNewImage";
    public const string EVENT_CLIPBOARD_NEW_TEXT = "ClipboardNewText";
    public const string EVENT_KEY_PRINT_SCREEN = "KeyPrintScreen";

    public static bool DEBUG = false;

    /// <summary>
    /// Socket of the last ShowOverlayScreenshot command; overlay results and clipboard and key
    /// events are sent on it.
    /// </summary>
    public static int dataSocket = 0;

    /// <summary>
    /// 1 while the selection overlay shows, -1 while nothing does.
    /// </summary>
    public static int currentOverlayShowingID = -1;

    /// <summary>
    /// Reports the PrintScreen key while no overlay is open.
    /// </summary>
    internal static readonly KeyListener keyListener = new KeyListener(Keys.PrintScreen, () => SendString(dataSocket, EVENT_KEY_PRINT_SCREEN));

    /// <summary>
    /// Scheme names of the screenshot overlay's page and their selection colours.
    /// </summary>
    public static readonly Dictionary<string, string> COLOR_SCHEMES = new Dictionary<string, string>
    {
        { "blue", "#2196F3" },
        { "green", "#4CAF50" },
        { "orange", "#FF9800" },
        { "red", "#F44336" },
        { "purple", "#9C27B0" }
    };

    /// <summary>
    /// English strings of the screenshot overlay: its page's labels and the messages and dialog
    /// titles that the C# side shows.
    /// </summary>
    public static readonly Dictionary<string, string> uiLanguageStringsOverlayScreenshot = new Dictionary<string, string>
    {
        { "button_screenshot", "Screenshot" },
        { "button_interval", "Interval" },
        { "label_interval_seconds", "Seconds" },
        { "label_interval_repeat", "Repeat" },
        { "button_scroll_vertically", "Scroll vertically" },
        { "button_scroll_horizontally", "Scroll horizontally" },
        { "label_draw_pointer", "Pointer" },
        { "button_ocr", "OCR" },
        { "option_ocr_language_default", "Default language" },
        { "option_ocr_add_language", "Add language..." },
        { "button_cancel", "Cancel" },
        { "title_notepad", "Notepad" },
        { "button_copy", "Copy" },
        { "button_export_txt", "Export TXT" },
        { "title_palette", "Palette" },
        { "button_pick_color", "Pick" },
        { "button_export_css", "Export CSS" },
        { "button_export_png", "Export PNG" },
        { "message_scroll_capture_end_reached", "The end of the page is reached." },
        { "message_scroll_capture_limit_reached_repeat", "The size limit is reached: the capture so far is saved and the capture goes on." },
        { "save_dialog_title_palette_colors", "Save palette colours" },
        { "save_dialog_title_notepad_texts", "Save notepad texts" }
    };

    /// <summary>
    /// Lines can be sent at the same time from the reader loop, scroll-capture tasks and the key
    /// listener. The lock keeps each write and flush together, so two lines never interleave.
    /// </summary>
    private static readonly object sendLock = new object();

    /// <summary>
    /// Writes the line "<socket> <text>" to standard output, where the parent process reads it.
    /// </summary>
    public static void SendString(int socket, string text)
    {
        // For example, SendString(7, "abc") writes "7 abc". The flush makes the line visible to
        // the reader at once instead of when the buffer fills.
        lock (sendLock)
        {
            Console.Out.WriteLine(socket + " " + text);
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Only the selection overlay (ID 1) is cancelled. With -1, or any other value, nothing
    /// happens.
    /// </summary>
    public static void CancelCurrentOverlay()
    {
        if (currentOverlayShowingID == 1)
        {
            overlay.selection.Overlay.Cancel();
        }
    }

    public static void PlayCaptureSound()
    {
        // The system Asterisk sound serves as the capture cue, so its sound depends on the user's
        // Windows sound scheme.
        SystemSounds.Asterisk.Play();
    }

    /// <summary>
    /// The primary display's scale written with a dot, e.g. "1.25".
    /// </summary>
    public static string GetScaleFactorHtml()
    {
        // The invariant culture keeps the dot on locales that use a comma. Without it, a German
        // locale would give "1,25", which a page reading it as a number would misparse.
        return Utilities.GetDisplayScale().ToString(CultureInfo.InvariantCulture);
    }
}
