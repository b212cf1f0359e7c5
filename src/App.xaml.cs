using System;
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

namespace SnapToolsWPF;
public partial class App: Application
{
    void Application_Startup(object sender, StartupEventArgs e)
    {
        // This runs before any overlay window is created. Per-monitor awareness makes screen
        // coordinates from the commands physical pixels on every display.
        Program.SetProcessDpiAwareness(Program.PROCESS_DPI_AWARENESS.Process_Per_Monitor_DPI_Aware);
        
        // An overlay that fails to initialise is only reported, and the command loop below still
        // starts.
        try
        {
            OverlayNotification.Init();
            OverlayScreenshot.Init();
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show("Application_Startup: " + exception.Message);
        }

        
        // Standard input is read on a pool thread so the WPF dispatcher stays free. Anything
        // touching the overlays must go through Dispatcher.Invoke.
        Task.Run(async () =>
        {
            var stdin = Console.OpenStandardInput();
            var reader = new StreamReader(stdin);

            while (true)
            {
                var message = reader.ReadLine();

                if (message != null)
                {
                    message = message.Trim();

                    if (message == "Terminate")
                    {
                        reader.Close();

                        // The overlays belong to the UI thread, so they are closed there.
                        // Environment.Exit then ends the process with exit code 1.
                        Dispatcher.Invoke(delegate ()
                        {
                            OverlayNotification.Close();
                            OverlayScreenshot.Close();
                            System.Windows.Forms.Application.Exit();
                            Environment.Exit(1);

                        });

                        break;
                    }
                    else
                    {
                        // A message is "<socket> <command> [args...]" split on single spaces, so
                        // no argument may contain a space. The socket number is handed back with
                        // every reply or overlay.
                        string[] data = message.Split(' ');
                        int socket = int.Parse(data[0].Trim());
                        string command = data[1].Trim();

                        // This only opens the display-language settings page and sends no reply on
                        // the socket.
                        if (command == "AddPreferredLanguages")
                        {
		       		            try
            		            {
                                Process Settings = new Process();
                                ProcessStartInfo settingStartInfo = new ProcessStartInfo();
                                settingStartInfo.CreateNoWindow = true;
                                settingStartInfo.UseShellExecute = false;
                                settingStartInfo.FileName = "cmd.exe";
                                settingStartInfo.Arguments = "/C start ms-settings:regionlanguage-setdisplaylanguage";
                                Settings.StartInfo = settingStartInfo;

                                Settings.Start();
                            }
                            catch (Exception exception)
                            {
                                System.Windows.MessageBox.Show(exception.Message);
                            }	       
                        }
                        else if (command == "GetApplicationWindowsData")
                        {
                            Program.SendString(socket, Program.GetApplicationWindowsData(true));
                        }
                        else if (command == "GetDisplayBounds")
                        {
                            Program.SendString(socket, Program.GetDisplaysBounds());
                        }
                        else if (command == "GetDisplayBoundsAtMousePosition")
                        {
                            Program.SendString(socket, Program.GetDisplayBoundsAtMousePosition(true));
                        }
                        else if (command == "GetMousePosition")
                        {
                            Program.SendString(socket, Program.GetMousePosition());
                        }
                        else if (command == "GetOCRLanguages")
                        {
                            Program.SendString(socket, Program.GetOCRLanguages());
                        }
                        else if (command == "GetPreferredLanguages")
                        {
                            Program.SendString(socket, Program.GetPreferredLanguages());
                        }
                        else if (command == "GetVirtualScreen")
                        {
                            Program.SendString(socket, Program.GetVirtualScreen(true));
                        }
                        else if (command == "GetWindowTitleFromPoint")
                        {
                            // The third field is "x,y", for example "100,200".
                            string[] p = data[2].Trim().Trim().Split(',');
                            int x = int.Parse(p[0]);
                            int y = int.Parse(p[1]);
                            Program.SendString(socket, Program.GetWindowTitleFromPoint(x, y));
                        }
                        else if (command == "GrabRegion")
                        {
                            // The third field is "x,y,width,height", for example "0,0,800,600".
                            string[] g = data[2].Trim().Trim().Split(',');
                            int x = int.Parse(g[0]);
                            int y = int.Parse(g[1]);
                            int width = int.Parse(g[2]);
                            int height = int.Parse(g[3]);
                            string bytes = Program.GrabRegion(x, y, width, height);
                            Program.SendString(socket, bytes);
                        }
                        else if (command == "GrabRegionScroll")
                        {
                            // The scrolling capture runs on its own task so this loop keeps
                            // reading commands while it waits out the delay. Its reply may
                            // therefore arrive after replies to later commands.
                            Task.Run(() => {
                                string[] s = data[2].Trim().Trim().Split(',');
                                int x = int.Parse(s[0]);
                                int y = int.Parse(s[1]);
                                int width = int.Parse(s[2]);
                                int height = int.Parse(s[3]);
                                int delay = int.Parse(s[4]);
                                string bytes = Program.GrabRegionScroll(x, y, width, height, delay);
                                Program.SendString(socket, bytes);
                            });
                        }
                        else if (command == "MoveMouse")
                        {
                            string[] xy = data[2].Trim().Trim().Split(',');
                            int x = int.Parse(xy[0]);
                            int y = int.Parse(xy[1]);

                            Program.SetMousePosition(x, y);
                        }
                        else if (command == "MoveMouseTo")
                        {
                            string[] p = data[2].Trim().Trim().Split(',');
                            int x = int.Parse(p[0]);
                            int y = int.Parse(p[1]);

                            Program.SetCursorPos(x, y);
                        }
                        else if (command == "PerformOCR")
                        {
                            string[] p = data[2].Trim().Trim().Split(',');

                            int x = int.Parse(p[0]);
                            int y = int.Parse(p[1]);
                            int width = int.Parse(p[2]);
                            int height = int.Parse(p[3]);
                            // The fifth field is the OCR language index, passed unchanged to
                            // PerformOCRAsync.
                            int lang_index = int.Parse(p[4]);

                            var bitmap = Program.Capture(x, y, width, height);
                            // A null capture still gets a reply, an empty string. The await holds
                            // this loop, so no further command is read until OCR finishes.
                            string text = bitmap == null ? "" : await Program.PerformOCRAsync(bitmap, lang_index);
                            
                            Program.SendString(socket, text);
                        }
                        else if (command == "PerformOCROnImage")
                        {
                            string imageData = data[2].Trim();
                            // This keeps only the text after the first comma, so a data URL such
                            // as "data:image/png;base64,AAAA" yields "AAAA". With no comma,
                            // IndexOf returns -1, the +1 makes it 0, and the whole string is kept.
                            imageData = imageData.Substring(imageData.IndexOf(",") + 1);

                            // Here the language index is the fourth field, because the image data
                            // occupies the third.
                            int lang_index = int.Parse(data[3].Trim());

                            var bytes = Convert.FromBase64String(imageData);
                            var stream = new MemoryStream(bytes) { Position = 0 };
                            var bitmap = (Bitmap)Bitmap.FromStream(stream);
                            stream.Close();

                            string text = bitmap == null ? "" : await Program.PerformOCRAsync(bitmap, lang_index);

                            Program.SendString(socket, text);
                        }
                        else if (command == "ShowNotification")
                        {
                            // The fourth field is scaled by 100, so "2.5" becomes 250.
                            var duration = float.Parse(data[3]) * 100;
                            Dispatcher.Invoke(delegate ()
                            {
                                // The text arrives URI-escaped because raw spaces would split it
                                // into separate fields. For example, "Saved%20image" is shown as
                                // "Saved image".
                                OverlayNotification.Show(System.Uri.UnescapeDataString(data[2]), (int)duration, socket);
                            });
                        }
                        else if (command == "ShowOverlayScreenshot")
                        {
                            Dispatcher.Invoke(delegate ()
                            {
                                OverlayScreenshot.Show(socket, data[2]);
                            });
                        }
                    }

                }
            }
        });
    }
}
