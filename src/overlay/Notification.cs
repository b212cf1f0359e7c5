/*
 * Shows an HTML snippet in a borderless, topmost, see-through window centred on the screen under
 * the mouse cursor, then fades it out and reports "Done" over a socket. Init must run first: it
 * builds the form and a WebView2 control, sets up the browser environment, and marks the control
 * ready once it has initialized. Show loads the content and stores the duration and socket in
 * shared static fields. The NavigationCompleted handler reads those fields, sizes and places the
 * window from the measured content, holds it, fades it and signals completion.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SnapToolsWPF.overlay.video;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SnapToolsWPF.overlay {
    class Notification {
        /// <summary>
        /// Show substitutes %CONTENT% as is. The inline-block wrapper shrinks to fit the content,
        /// so its scrollWidth and scrollHeight give the notification's size. Zero margins and
        /// hidden overflow keep the page to exactly that size.
        /// </summary>
        private static readonly string TEMPLATE = @"
                <html>
                    <head>
                        <style>
                            html, body {
                                margin: 0;
                                padding: 0;
                                overflow: hidden;
                            }
                        </style>
                    </head>
                    <body>
                        <div id=""__CONTENT__"" style=""display: inline-block"">
                        %CONTENT%
                        </div>
                    </body>
                </html>
            ";
        public static OverlayFormWND form;
        private static WebView2 webview;
        private static bool webviewReady = false;
        /// <summary>
        /// Show writes these and the NavigationCompleted handler reads them. They are shared
        /// statics, so a second Show made before the first fade ends replaces the values the first
        /// one will use.
        /// </summary>
        private static int duration;
        private static int socket;
        /// <summary>
        /// The close is posted to the caller's synchronization context. Closing then runs the
        /// FormClosed handler, which disposes the webview.
        /// </summary>
        public static void Close() {
            SynchronizationContext.Current.Post(_ => {
                form.Close();
            }, null);
        }
        public static async void Init() {
            // The form starts at zero opacity so it stays invisible until it has been sized and
            // placed. Because BackColor matches TransparencyKey, the form's own background is
            // see-through, and with the webview's transparent background only the HTML content
            // shows.
            form = new OverlayFormWND(false) {
                AutoSize = true,
                BackColor = Color.LimeGreen,
                FormBorderStyle = FormBorderStyle.None,
                Opacity = 0,
                ShowInTaskbar = true,
                StartPosition = FormStartPosition.Manual,
                TopMost = true,
                TransparencyKey = Color.LimeGreen
            };
            form.FormClosed += (sender, e) => {
                SynchronizationContext.Current.Post(_ => {
                    webview.Dispose();
                }, null);
            };
            webview = new WebView2 {
                DefaultBackgroundColor = Color.Transparent,
                Size = new Size(0,0)
            };
            webview.AllowExternalDrop = false;
            // Show polls this flag every 100 ms, so calls made before initialization finishes are
            // retried rather than dropped.
            webview.CoreWebView2InitializationCompleted += (sender, e) => {
                webviewReady = true;
            };
            // This ratio converts WPF device-independent units to WinForms pixels. For example,
            // 2880 / 1920 = 1.5 on a screen scaled to 150%.
            double dpr = Screen.PrimaryScreen.Bounds.Width / System.Windows.SystemParameters.PrimaryScreenWidth;
            webview.NavigationCompleted += async (sender, e) => {
                // ExecuteScriptAsync returns JSON, which for a number is just its digits. The CSS
                // size is then scaled by dpr, so 400 × 1.5 gives 600 pixels.
                int contentWidth = (int)(int.Parse(await webview.ExecuteScriptAsync("document.getElementById('__CONTENT__').scrollWidth")) * dpr);
                int contentHeight = (int)(int.Parse(await webview.ExecuteScriptAsync("document.getElementById('__CONTENT__').scrollHeight")) * dpr);
                webview.Size = new Size(contentWidth, contentHeight);
                Rectangle currentScreen = Screen.FromPoint(Cursor.Position).Bounds;
                int x = currentScreen.X;
                int y = currentScreen.Y;
                int width = currentScreen.Width;
                int height = currentScreen.Height;
                // Centres the window on the screen under the cursor. For a screen at X 1920, 1920
                // wide, with content 600 wide: 1920 + (960 − 300) = 2580.
                form.SetDesktopLocation(x + (width / 2 - contentWidth / 2), y + (height / 2 - contentHeight / 2));
                form.Opacity = 1;
                await Task.Delay(duration);
                // Each step waits opacity × 100 ms (100, 90, 80 … ms) and then lowers opacity by
                // 0.1. The assignment after the loop pins it to exactly zero, whatever the
                // repeated subtraction leaves.
                while (form.Opacity > 0) {
                    await Task.Delay((int)(form.Opacity * 100));
                    form.Opacity -= 0.1;
                }
                form.Opacity = 0;
                form.Hide();
                // Tells the requester, via the socket stored by Show, that the notification has
                // finished.
                App.SendString(socket, "Done");
            };
            var options = new CoreWebView2EnvironmentOptions(null, null, null, false) {
                AdditionalBrowserArguments = "--force-device-scale-factor=" + dpr.ToString().Replace(",", ".") + " --high-dpi-support=false --sdsm-state=off"
            };
            // The browser profile lives under the temp folder and is reused between runs.
            string userDataFolder = Path.GetTempPath() + "SnapToolsWPF_Notification";
            if (!Directory.Exists(userDataFolder)) {
                Directory.CreateDirectory(userDataFolder);
            }
            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            await webview.EnsureCoreWebView2Async(env);
            webview.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            webview.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webview.CoreWebView2.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
            // The control is added to the form only after its core has been initialized and
            // configured.
            form.Controls.Add(webview);
        }
        /// <summary>
        /// The HTML is injected as given. form.Show starts with zero opacity; the window becomes
        /// visible only when the navigation handler has measured and placed it.
        /// </summary>
        public static async void Show(string content, int duration, int socket) {
            if (webviewReady) {
                try {
                    Notification.duration = duration;
                    Notification.socket = socket;
                    webview.CoreWebView2.NavigateToString(TEMPLATE.Replace("%CONTENT%", content));
                    form.Show();
                } catch (System.Exception e) {
                    System.Windows.MessageBox.Show("Show: " + e.Message);
                }
            } else {
                await Task.Delay(100);
                Show(content, duration, socket);
            }
        }
    }
}
