/*
 * Shows a full-screen capture overlay. It grabs the virtual screen into a bitmap, passes it as a
 * PNG data URL with the caller's settings to an HTML page hosted in WebView2, and acts on the text
 * messages the page posts back. Init builds the hidden topmost form and starts the webview. Show
 * waits until the webview is ready, captures the screen, and then either loads the page, whose
 * DOMContentLoaded handler runs OnNavigationComplete, or calls OnNavigationComplete directly on an
 * already loaded page. OnWebviewMessage treats prefixed messages as commands and any other message
 * as a JSON result, which it forwards to App.dataSocket after hiding the overlay. Static fields
 * carry the state between these steps, and the PrintScreen listener is swapped with
 * App.keyListener while the overlay is up.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SnapToolsWPF.utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SnapToolsWPF.overlay.screenshot
{
    /// <summary>
    /// Every member is static, so there is one overlay per process; Show, the page-load handler and
    /// the message handler pass state only through the fields below.
    /// </summary>
    class Overlay
    {
        /// <summary>
        /// Result is the JSON the page posts on confirm or cancel. System.Text.Json matches names
        /// case-sensitively by default, so these lowercase names must equal the page's keys, and
        /// unknown keys are ignored. The same names are written back when the result is
        /// reserialized for App.dataSocket.
        /// </summary>
        private struct Result
        {
            public string colorScheme { get; set; }
            public string target { get; set; }
            public string targetOverride { get; set; }
            /// <summary>
            /// Page coordinates start at the virtual screen's top-left; the three deferred capture
            /// modes and the send path at the end of OnWebviewMessage subtract the absolute
            /// virtual-screen offset from them.
            /// </summary>
            public int? x { get; set; }
            public int? y { get; set; }
            public int? width { get; set; }
            public int? height { get; set; }
            public string d { get; set; }
            public string ocrLanguage { get; set; }
            public Selection selection { get; set; }
            public string action { get; set; }
            public string captureMode { get; set; }
            public bool? instantShotEnabled { get; set; }

            /// <summary>
            /// Holds a PNG data URL; in screenshot mode with drawPointer it is decoded, drawn on
            /// and replaced by a re-encoded data URL.
            /// </summary>
            public string base64 { get; set; }
            /// <summary>
            /// Filled only in interval mode, by the callback the selection overlay invokes.
            /// </summary>
            public List<string> base64s { get; set; }
            /// <summary>
            /// Filled only in the scroll-capture modes, from
            /// Utilities.grabRegionScrollAdditionalFiles.
            /// </summary>
            public List<string> additionalFiles { get; set; }
            public bool? drawPointer { get; set; }
            public int? countDown { get; set; }
            public bool? countDownRepeat { get; set; }
            public string hexColor { get; set; }

            public List<string> colorPalette { get; set; }

            public List<string> notepadTexts { get; set; }
            public List<Dictionary<string, int>> selectionPresets { get; set; }
            public string windowTitle { get; set; }
            /// <summary>
            /// Non-nullable, and overwritten from settings before any use, so whatever value the
            /// page sends is discarded.
            /// </summary>
            public bool playCaptureSound { get; set; }
        }

        private struct Selection
        {
            public int? x { get; set; }
            public int? y { get; set; }
            public int? width { get; set; }
            public int? height { get; set; }
        }

        /// <summary>
        /// Settings are deserialized from the URL-escaped JSON given to Show; missing keys stay
        /// null and are given defaults, partly in Show and partly in OnNavigationComplete.
        /// </summary>
        public struct Settings
        {
            public string colorScheme { get; set; }
            public string selectionMode { get; set; }
            public string target { get; set; }
            public List<string> colorPalette { get; set; }

            public List<string> notepadTexts { get; set; }
            public List<Dictionary<string, int>> selectionPresets { get; set; }
            public bool? instantShotEnabled { get; set; }
            public string ocrLanguage { get; set; }

            public string theme { get; set; }

            public bool? drawPointer { get; set; }
            public bool playCaptureSound { get; set; }
            public bool? enableCompatibilityMode { get; set; }
            public bool? enableMagnifier { get; set; }

            public string outputFolder { get; set; }
            public string outputName { get; set; }

            public string captureMode { get; set; }
        }

        /// <summary>
        /// Payload of a "PerformOCR " message, in pixels of the captured background bitmap; all
        /// four coordinates must be present because the handler reads them with .Value.
        /// </summary>
        private struct SettingsOCR
        {
            public int? x { get; set; }
            public int? y { get; set; }
            public int? width { get; set; }
            public int? height { get; set; }
            public string ocrLanguage { get; set; }
        }

        /// <summary>
        /// True from webview creation until the first DOMContentLoaded; Show uses it to choose
        /// between navigating and reusing the page that is already loaded.
        /// </summary>
        public static bool reloadNeeded = true;
        private static OverlayForm form;
        public static WebView2 webview;
        /// <summary>
        /// PNG data URL of the current capture. It is set in Show, embedded once in the
        /// Overlay.init script, then set to null.
        /// </summary>
        private static string base64;
        /// <summary>
        /// Bounds of the last Resize; X and Y are negative when monitors extend left of or above
        /// the primary one.
        /// </summary>
        private static Rectangle vScreen;

        private static Settings settings;

        /// <summary>
        /// JSON array that is spliced unquoted into the Overlay.init script, so it must stay valid
        /// JavaScript.
        /// </summary>
        private static string applicationWindowsData;
        /// <summary>
        /// Set only by CoreWebView2InitializationCompleted; Show polls it every 100 ms until it
        /// turns true.
        /// </summary>
        private static bool webviewReady;

        private static bool enableCompatibilityMode = false;

        /// <summary>
        /// Active only from OnNavigationComplete until a result message arrives; in that window it
        /// replaces App.keyListener.
        /// </summary>
        private static KeyListener keyListener;

        private static Process dummyProcess;

        /// <summary>
        /// async void, so it returns before the webview exists. A Show that arrives early is
        /// covered by the webviewReady polling.
        /// </summary>
        public static async void Init(bool enableCompatibilityMode = false)
        {
            Overlay.enableCompatibilityMode = enableCompatibilityMode;
            form = new OverlayForm(true)
            {
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                TopMost = true
            };
            // PrintScreen pressed while the overlay is up goes to the page's handler, not to the
            // app; the listener does nothing until keyListener.Add in OnNavigationComplete.
            keyListener = new KeyListener(Keys.PrintScreen, () => ExecuteScriptAsync("Overlay.onKeyPrintScreen()"));
            await InitWebview(enableCompatibilityMode);
        }

        private static async Task InitWebview(bool enableCompatibilityMode)
        {
            // A new webview has no page loaded, so the next Show must navigate.
            reloadNeeded = true;
            webview = new WebView2()
            {
                AllowExternalDrop = false
            };
            webview.CoreWebView2InitializationCompleted += delegate (object sender, CoreWebView2InitializationCompletedEventArgs e)
            {
                webviewReady = true;
            };
            webview.WebMessageReceived += OnWebviewMessage;
            // A device scale factor of 1 makes one page pixel equal one screen pixel, matching the
            // bitmap; --expose-gc makes gc() callable from page script, as the confirm and cancel
            // hooks do. Compatibility mode adds only the direct-composition flag.
            CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(null, null, null, false, null) { AdditionalBrowserArguments = ((enableCompatibilityMode) ? "--disable_direct_composition " : "") + "--force-device-scale-factor=1 --high-dpi-support=true --sdsm-state=off --js-flags=\"--expose-gc\"" };

            // The user data folder sits in the temp directory and is reused across runs; it is
            // created first so CreateAsync gets an existing path.
            string pathUserFolder = Path.GetTempPath() + "SnapToolsWPF_Overlay_Screenshot";
            if (!Directory.Exists(pathUserFolder)) Directory.CreateDirectory(pathUserFolder);
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, pathUserFolder, options);

            // CoreWebView2 is null until this await completes, so every setting below depends on
            // it.
            await webview.EnsureCoreWebView2Async(environment);

            // Only clipboard-read requests are granted here; other permission kinds are left
            // unhandled and get the default behavior.
            webview.CoreWebView2.PermissionRequested += delegate (object sender, CoreWebView2PermissionRequestedEventArgs e)
            {
                if (e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
                {
                    e.State = CoreWebView2PermissionState.Allow;
                    e.Handled = true;
                }
            };

            // Browser shortcuts, context menus, zoom and host objects are disabled; DevTools are
            // on only in debug builds.
            webview.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            webview.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webview.CoreWebView2.Settings.AreDevToolsEnabled = App.DEBUG;
            webview.CoreWebView2.Settings.IsZoomControlEnabled = false;
            webview.CoreWebView2.Settings.AreHostObjectsAllowed = false;

            webview.CoreWebView2.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;

            // Runs on every load of the page. reloadNeeded is cleared right after
            // OnNavigationComplete is started, not after its script finishes, because that method
            // is async void.
            webview.CoreWebView2.DOMContentLoaded += delegate (object sender, CoreWebView2DOMContentLoadedEventArgs e) {
                OnNavigationComplete();
                reloadNeeded = false;
            };

            // With a transparent default background, any area the page leaves unpainted shows the
            // form behind it.
            webview.DefaultBackgroundColor = Color.Transparent;
            form.Controls.Add(webview);
        }

        /// <summary>
        /// Posts to SynchronizationContext.Current, so it must be called on a thread that has one,
        /// such as the UI thread; elsewhere Current is null and the call throws.
        /// </summary>
        public static void Close()
        {
            SynchronizationContext.Current.Post((_) =>
            {
                form.Close();
            }, null);
        }

        /// <summary>
        /// Task.Run moves the call off the caller's thread, and Invoke marshals it to the webview's
        /// creating thread, which WebView2 requires. The Func&lt;Task&gt; overload of Task.Run
        /// unwraps, so awaiting waits for the script itself. The script's return value is
        /// discarded.
        /// </summary>
        public static Task ExecuteScriptAsync(string script)
        {
            // The task ends when the script has run on the webview's thread.
            return Task.Run(() => (Task)webview.Invoke(new Func<Task>(() => webview.ExecuteScriptAsync(script))));
        }

        /// <summary>
        /// Turns true only after the page posts BackgroundImageLoaded, not when Show is called.
        /// </summary>
        public static bool IsShowing()
        {
            return form.Visible;
        }

        private static void LoadHtml()
        {
            string html = Data.HTML;

            // Replace default scale factor until changed by JavaScript
            int startIndex = html.IndexOf("// SCALE_FACTOR_START", StringComparison.Ordinal) + "// SCALE_FACTOR_START".Length;
            // startIndex points just past the start marker and endIndex at the end marker, so only
            // the text between them is replaced and both markers stay. For example, "A//
            // SCALE_FACTOR_STARTold// SCALE_FACTOR_END" keeps both markers with setScale in place
            // of "old". If a marker is missing, Substring throws and Show's retry handles it.
            int endIndex = html.IndexOf("// SCALE_FACTOR_END", StringComparison.Ordinal);
            html = html.Substring(0, startIndex) + "\nsetScale(" + App.GetScaleFactorHtml() + ");\n" + html.Substring(endIndex, html.Length - endIndex);

            // Only this exact text is replaced; if it differs, the page keeps its own APP_TYPE.
            html = html.Replace("const APP_TYPE = 0;", "const APP_TYPE = 1;");

            // The last closing body tag is used, so the injected script follows the page's own
            // scripts that define Overlay, Notepad, Palette and system.
            int index = html.LastIndexOf("</body>", StringComparison.Ordinal);
            // Every hook below reports through window_postMessage as a plain string, which
            // OnWebviewMessage reads with TryGetWebMessageAsString.
            string script = @"
                        <script>
                            const window_postMessage = (message) => window.chrome.webview.postMessage(message);";

            // In release builds, page errors and console.log output get the "JAVASCRIPT:" marker,
            // which OnWebviewMessage logs. Debug builds keep the console for DevTools.
            if (!App.DEBUG)
            {
                // Catch JavaScript error and log those to file
                script += @"window.onerror = (message, source, lineno, colno, error) => {
                                window_postMessage(`JAVASCRIPT:
    message:    ${message}
    source:     ${source}
    lineno:     ${lineno}
    colno:      ${colno}
    error:      ${error}`);
                            };

                            console.log = (text) => window_postMessage(`JAVASCRIPT: ${text}`);";
            }

            // In this interpolated verbatim string, doubled braces become single JavaScript braces
            // and doubled quotes become quotes. Commands are sent as a prefix, a space and a
            // payload, while confirm and cancel send bare JSON, which falls through to the result
            // branch.
            script += $@"system.Clipboard.write = (text) => window_postMessage(`WriteToClipboard ${{text}}`);
                            //system.Display.DISPLAYS_MIN_X = {vScreen.X};
                            //system.Display.DISPLAYS_MIN_Y = {vScreen.Y};
                            system.Display.setDisplaysBounds({Utilities.GetDisplaysBounds()});

                            Overlay.onAddLanguageOCR = () => {{
                                Overlay.onCancel();
                                window_postMessage(""AddLanguageOCR"");
                            }};

                            Overlay.onBackgroundImageLoaded = () => window_postMessage(""BackgroundImageLoaded"");
                            Overlay.onPerformingOCR = (settings) => window_postMessage(`PerformOCR ${{JSON.stringify(settings)}}`);
                            Overlay.onPlayCaptureSound = () => window_postMessage(`PlayCaptureSound`);

                            Overlay.onSelectionCancel = (settings) => {{
                                if (typeof ""gc"" !== undefined) gc();
                                window_postMessage(JSON.stringify(settings));
                            }};

                            Overlay.onSelectionConfirm = (settings) => {{
                                if (typeof ""gc"" !== undefined) gc();
                                window_postMessage(JSON.stringify(settings));
                            }};

                            Notepad.onExportTXT = (data) => window_postMessage(""ExportNotepadTexts "" + data);
                            Palette.onExportCSS = (data) => window_postMessage(""ExportColorPaletteCSS "" + data);
                            Palette.onExportPNG = (data) => window_postMessage(""ExportColorPalettePNG "" + data);
                        </script>
                    ";

            html = html.Substring(0, index) + script + html.Substring(index, html.Length - index);
            // When navigation finishes, the DOMContentLoaded handler set in InitWebview runs
            // OnNavigationComplete.
            webview.CoreWebView2.NavigateToString(html);
        }

        /// <summary>
        /// async void: exceptions are caught below and logged, and do not reach the caller.
        /// </summary>
        private static async void OnNavigationComplete()
        {
            try
            {
                // Show fills some defaults; these cover the rest before interpolation, where a
                // null string would otherwise become an empty quoted value.
                if (settings.colorPalette == null) settings.colorPalette = new List<string>();
                if (settings.notepadTexts == null) settings.notepadTexts = new List<string>();
                if (settings.colorScheme == null) settings.colorScheme = "blue";
                if (settings.target == null) settings.target = "editor";
                if (settings.theme == null) settings.theme = "dark";
                if (settings.ocrLanguage == null) settings.ocrLanguage = "";
                if (settings.enableMagnifier == null) settings.enableMagnifier = true;

                string scriptSelectionMode = "";
                // The custom mode is run as a plain rectangle plus a selection seeded at the
                // cursor in overlay coordinates. For example, with vScreen.X = -1920 and the
                // cursor at X = 100, the page gets 2020.
                if (settings.selectionMode == "rectangle_custom")
                {
                    settings.selectionMode = "rectangle";
                    scriptSelectionMode = $"SelectionHelper.createCustomSelection({System.Windows.Forms.Cursor.Position.X - vScreen.X}, {System.Windows.Forms.Cursor.Position.Y - vScreen.Y}, true);";
                }

                // String settings go inside quotes without escaping, so they must not contain a
                // double quote. Lists go through JsonSerializer, and bool values are lowercased
                // into JavaScript literals ("True" becomes "true").
                await ExecuteScriptAsync($@"
                    Overlay.init({{applicationWindowsData: {applicationWindowsData},
                        colorPalette: {JsonSerializer.Serialize(settings.colorPalette)},
                        colorScheme: ""{settings.colorScheme}"",
                        captureMode: ""{settings.captureMode}"",
                        drawPointer: {settings.drawPointer.ToString().ToLower()},
                        enableCompatibilityMode: {enableCompatibilityMode.ToString().ToLower()},
                        enableMagnifier: {settings.enableMagnifier.ToString().ToLower()},
                        image: ""{base64}"",
                        instantShotEnabled: {settings.instantShotEnabled.ToString().ToLower()},
                        notepadTexts: {JsonSerializer.Serialize(settings.notepadTexts)},
                        ocrLanguages: {Utilities.GetOCRLanguages()},
                        ocrLanguage: ""{settings.ocrLanguage}"",
                        selectionMode: ""{settings.selectionMode}"",
                        selectionPresets: {JsonSerializer.Serialize(settings.selectionPresets)},
                        target: ""{settings.target}"",
                        theme: ""{settings.theme}"",
                        uiLanguage: {JsonSerializer.Serialize(App.uiLanguageStringsOverlayScreenshot)},
                        playCaptureSound: {settings.playCaptureSound.ToString().ToLower()}
                    }});

                    {scriptSelectionMode}

                    //{(settings.ocrLanguage.Length == 0 ? "" : "Overlay.setOCRLanguageCurrent(\"" + settings.ocrLanguage + "\");")}
                ");

                // Dropped right after use to release the large string; the next Show encodes a
                // fresh capture.
                base64 = null;

                Cursor.Position = new Point(Cursor.Position.X + 1, Cursor.Position.Y); // skips subsequent mouse move in overlay after sending a click event
                // From here until a result message, PrintScreen is handled by this overlay's
                // listener.
                keyListener.Add();
                // Bringing the form to the foreground lets the overlay take keyboard input.
                Utilities.SetForegroundWindow(form.Handle);
                dummyProcess = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Minimized, FileName = "cmd.exe" };
                dummyProcess.StartInfo = startInfo;
            }
            catch (Exception ex)
            {
                Logger.Log("ERROR: SnapToolsWPF.overlay.screenshot.Overlay.OnNavigationComplete: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Messages are matched in order. "JAVASCRIPT:" is found anywhere in the text and checked
        /// first, so logged text that contains a command prefix is never run as a command. Commands
        /// with a trailing space carry everything after the prefix as payload. Anything unmatched
        /// must be a Result JSON.
        /// </summary>
        private async static void OnWebviewMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message = "";
            
            try
            {
                // Throws if the page posted a non-string message; the outer catch logs the
                // exception along with the empty message.
                message = e.TryGetWebMessageAsString();
                if (message.IndexOf("JAVASCRIPT:", StringComparison.Ordinal) != -1)
                {
                    Logger.Log(message, false);
                    return;
                }
                if (message.StartsWith("AddLanguageOCR"))
                {
                    Utilities.ShowWindowsSettings("ms-settings:regionlanguage-setdisplaylanguage");
                    return;
                }
                if (message.StartsWith("BackgroundImageLoaded"))
                {
                    // The form is shown only after the page reports that it has loaded the
                    // capture.
                    form.Show();
                    form.Invalidate();
                    return;
                }
                // The payload is all text after the prefix, so "ExportColorPaletteCSS abc" gives
                // "abc". The default file name adds a timestamp in 12-hour time with an AM/PM
                // marker.
                if (message.StartsWith("ExportColorPaletteCSS "))
                {
                    Utilities.DownloadFile(message.Substring("ExportColorPaletteCSS ".Length, message.Length - "ExportColorPaletteCSS ".Length), App.uiLanguageStringsOverlayScreenshot["save_dialog_title_palette_colors"], "CSS|*.css", "Snap_Palette" + DateTime.Now.ToString("_yyyyMMddhhmmsstt") + ".css");
                    return;
                }
                if (message.StartsWith("ExportColorPalettePNG "))
                {
                    Utilities.DownloadFile(message.Substring("ExportColorPalettePNG ".Length, message.Length - "ExportColorPalettePNG ".Length), App.uiLanguageStringsOverlayScreenshot["save_dialog_title_palette_colors"], "PNG|*.png", "Snap_Palette" + DateTime.Now.ToString("_yyyyMMddhhmmsstt") + ".png");
                    return;
                }
                if (message.StartsWith("ExportNotepadTexts "))
                {
                    Utilities.DownloadFile(message.Substring("ExportNotepadTexts ".Length, message.Length - "ExportNotepadTexts ".Length), App.uiLanguageStringsOverlayScreenshot["save_dialog_title_notepad_texts"], "TXT|*.txt", "Snap_OCR_Texts" + DateTime.Now.ToString("_yyyyMMddhhmmsstt") + ".txt");
                    return;
                }
                if (message.StartsWith("PerformOCR "))
                {
                    try
                    {
                        // Crops the selected region by drawing the whole background at a negative
                        // offset into a bitmap of the selection size. For example, x=100, y=50,
                        // width=300, height=200 puts source pixels 100..399 by 50..249 at 0,0.
                        SettingsOCR settings = JsonSerializer.Deserialize<SettingsOCR>(message.Substring("PerformOCR ".Length, message.Length - "PerformOCR ".Length));
                        using Bitmap image = new Bitmap(settings.width.Value, settings.height.Value);
                        using (Graphics graphics = Graphics.FromImage(image))
                        {
                            graphics.DrawImage((Bitmap)form.BackgroundImage, -settings.x.Value, -settings.y.Value);
                        }
                        string jsonText = await Utilities.PerformOCRAsync(image, settings.ocrLanguage);
                        // The OCR JSON is spliced unchanged into the call as a JavaScript literal.
                        await ExecuteScriptAsync("Overlay.onPerformedOCR(" + jsonText + ")");
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged with the payload and not rethrown, so the page
                        // gets no onPerformedOCR call.
                        Logger.Log("ERROR: SnapToolsWPF.overlay.screenshot.Overlay.OnWebviewMessage: PerformOCR: " + message.Substring("PerformOCR ".Length, message.Length - "PerformOCR ".Length) + "; " + ex.Message, true);
                    }
                    return;
                }
                if (message.StartsWith("PlayCaptureSound"))
                {
                    App.PlayCaptureSound();
                    return;
                }
                if (message.StartsWith("WriteToClipboard "))
                {
                    // Clipboard.SetText throws on an empty payload; the outer catch logs it.
                    Clipboard.SetText(message.Substring("WriteToClipboard ".Length, message.Length - "WriteToClipboard ".Length));
                    return;
                }

                // Reached only by confirm or cancel. Invalid JSON throws before any teardown, so
                // the overlay stays on screen.
                Result result = JsonSerializer.Deserialize<Result>(message);
                // The sound setting comes from the settings passed to Show, not from the page.
                result.playCaptureSound = settings.playCaptureSound;

                // PrintScreen is handed back to the app before teardown. The background bitmap is
                // disposed but stays assigned until the next Show replaces it. The suspend call is
                // not awaited.
                keyListener.Remove();
                App.keyListener.Add();
                form.Hide();
                form.BackgroundImage.Dispose();
                webview.CoreWebView2.TrySuspendAsync();
                // A forced collection releases the large bitmap and data-URL strings that the
                // capture leaves behind.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                if (result.action == "cancel")
                {
                    // Cancel forwards the raw message, without coordinate changes or the
                    // playCaptureSound override.
                    App.SendString(App.dataSocket, message);
                    return;
                }

                Selection selection = result.selection;
                selection.x += vScreen.X;
                selection.y += vScreen.Y;
                try
                {
                    switch (result.captureMode)
                    {
                        case "interval":
                        case "scrollcapture_vertically":
                        case "scrollcapture_horizontally":
                            // Converts to offsets from the virtual screen's top-left. For example,
                            // vScreen.X = -1920 and x = 2000 give 80. These modes send their
                            // result later, so the conversion has to happen here, before
                            // serialization.
                            result.x -= Math.Abs(vScreen.X);
                            result.y -= Math.Abs(vScreen.Y);
                            // An unknown colorScheme makes the dictionary lookup throw; the inner
                            // catch logs it and nothing is sent.
                            result.hexColor = App.COLOR_SCHEMES[result.colorScheme];

                            if (result.captureMode == "interval")
                            {
                                // Interval mode sends its result only when the selection overlay
                                // invokes this callback with the captured images.
                                SnapToolsWPF.overlay.selection.Overlay.Show(Uri.EscapeDataString(JsonSerializer.Serialize(result)), (List<string> base64s) => {
                                    result.base64s = base64s;
                                    App.SendString(App.dataSocket, JsonSerializer.Serialize(result));
                                });
                            }
                            else
                            {
                                // Scroll capture turns off pointer drawing. The background task
                                // waits 1000 ms, grabs with direction 0 for vertical and 1 for
                                // horizontal, and saves to outputFolder joined with outputName. It
                                // then replaces width and height with the stitched image size
                                // before sending.
                                result.drawPointer = false;
                                SnapToolsWPF.overlay.selection.Overlay.Show(Uri.EscapeDataString(JsonSerializer.Serialize(result)), null);
                                _ = Task.Run(async () =>
                                {
                                    await Task.Delay(1000);
                                    string base64 = await Utilities.GrabRegionScroll(result.x.Value, result.y.Value, result.width.Value, result.height.Value, result.captureMode != "scrollcapture_vertically" ? 1 : 0, App.uiLanguageStringsOverlayScreenshot["message_scroll_capture_end_reached"], App.uiLanguageStringsOverlayScreenshot["message_scroll_capture_limit_reached_repeat"], Path.Join(settings.outputFolder, settings.outputName), 1);
                                    if (settings.playCaptureSound) App.PlayCaptureSound();
                                    SnapToolsWPF.overlay.selection.Overlay.Hide();
                                    result.base64 = base64;
                                    result.additionalFiles = Utilities.grabRegionScrollAdditionalFiles;
                                    result.width = ImageStitcher.previousImageWidth;
                                    result.height = ImageStitcher.previousImageHeight;
                                    App.SendString(App.dataSocket, JsonSerializer.Serialize(result));
                                });
                            }
                            break;
                        case "screenshot":
                            // Debug builds also write the decoded PNG to a fixed path; the
                            // data-URL prefix is removed by its length before base64 decoding.
                            if (App.DEBUG)
                            {
                                string dataUrl = result.base64;
                                MemoryStream ms = new MemoryStream(Convert.FromBase64String(dataUrl.Substring("data:image/png;base64,".Length, dataUrl.Length - "data:image/png;base64,".Length)));
                                ms.Position = 0;
                                Bitmap b = (Bitmap)Image.FromStream(ms);
                                b.Save(@"C:\temp\SnapToolsWPF\Screenshot.png");
                                b.Dispose();
                                ms.Close();
                            }
                            // The pointer is drawn at desktop coordinates, the virtual-screen
                            // origin plus the page offset, and the bitmap is re-encoded as a data
                            // URL that replaces base64.
                            if (result.drawPointer == true)
                            {
                                string dataUrl = result.base64;
                                MemoryStream ms = new MemoryStream(Convert.FromBase64String(dataUrl.Substring("data:image/png;base64,".Length, dataUrl.Length - "data:image/png;base64,".Length)));
                                ms.Position = 0;
                                Bitmap b = (Bitmap)Image.FromStream(ms);
                                using (Graphics graphics = Graphics.FromImage(b))
                                {
                                    Rectangle virtualScreen = (Rectangle) Utilities.GetVirtualScreen(false);
                                    Utilities.DrawPointer(graphics, virtualScreen.X + result.x.Value, virtualScreen.Y + result.y.Value);
                                }

                                MemoryStream ms2 = new MemoryStream();
                                b.Save(ms2, ImageFormat.Png);
                                result.base64 = "data:image/png;base64," + Convert.ToBase64String(ms2.ToArray());
                                b.Dispose();
                                // b reads from ms for as long as it lives.
                                ms.Close();
                                ms2.Close();
                            }
                            break;
                    }
                    // Every mode except the three deferred ones, including any mode the switch
                    // does not name, is converted and sent here at once.
                    if (result.captureMode != "interval" && result.captureMode != "scrollcapture_vertically" && result.captureMode != "scrollcapture_horizontally")
                    {
                        result.x -= Math.Abs(vScreen.X);
                        result.y -= Math.Abs(vScreen.Y);
                        App.SendString(App.dataSocket, JsonSerializer.Serialize(result));
                    }
                }
                catch (Exception ex)
                {
                    // Errors after teardown are logged and nothing is sent to dataSocket.
                    Logger.Log("ERROR: SnapToolsWPF.overlay.screenshot.Overlay.OnWebviewMessage: " + ex.Message, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("ERROR: SnapToolsWPF.overlay.screenshot.Overlay.OnWebviewMessage: " + ex.Message, true);
                Logger.Log("ERROR: SnapToolsWPF.overlay.screenshot.Overlay.OnWebviewMessage: Received: " + message, true);
            }
        }

        /// <summary>
        /// Reads the current virtual screen and moves the form only if its bounds differ.
        /// MaximumSize is set before the move, to the full span, and the webview is sized to the
        /// form.
        /// </summary>
        private static void Resize()
        {
            vScreen = (Rectangle) Utilities.GetVirtualScreen(false);
            if (form.Left != vScreen.X || form.Top != vScreen.Y || form.Width != vScreen.Width || form.Height != vScreen.Height)
            {
                form.MaximumSize = new Size(vScreen.Width, vScreen.Height);
                Utilities.MoveWindow(form.Handle, vScreen.X, vScreen.Y, vScreen.Width, vScreen.Height, false);
                webview.Size = form.Size;
            }
        }

        /// <summary>
        /// Entry point with URL-escaped settings JSON. Until the webview is ready it polls every
        /// 100 ms with no limit; retries count only the exceptions raised after that.
        /// </summary>
        public static async void Show(string data, int retries = 0)
        {
            if (webviewReady)
            {
                try
                {
                    // App.keyListener is off while the overlay is up; the result handler, or the
                    // end of the retries, adds it back.
                    App.keyListener.Remove();
                    Resize();

                    // The form takes the captured bitmap, and OnWebviewMessage disposes it when a
                    // result arrives.
                    Bitmap bitmap = Utilities.Capture(vScreen.X, vScreen.Y, vScreen.Width, vScreen.Height);
                    form.BackgroundImage = bitmap;
                    // Invalid JSON throws here and enters the retry path below.
                    settings = JsonSerializer.Deserialize<Settings>(Uri.UnescapeDataString(data));
                    if (settings.colorPalette == null) settings.colorPalette = new List<string>();

                    if (settings.notepadTexts == null) settings.notepadTexts = new List<string>();
                    if (settings.selectionPresets == null) settings.selectionPresets = new List<Dictionary<string, int>>();
                    if (settings.drawPointer == null) settings.drawPointer = false;
                    if (settings.outputFolder == null) settings.outputFolder = Path.GetTempPath();
                    if (settings.outputName == null) settings.outputName = "Capture.png";

                    MemoryStream memory = new MemoryStream();
                    bitmap.Save(memory, ImageFormat.Png);
                    base64 = "data:image/png;base64," + Convert.ToBase64String(memory.ToArray());
                    memory.Close();

                    List<Dictionary<string, object>> list = (List<Dictionary<string, object>>) Utilities.GetApplicationWindowsData(false, false, false);
                    foreach (Dictionary<string, object> value in list)
                    {
                        // Shifts window rectangles into overlay coordinates and shrinks each size
                        // by 1. For example, x = -1800 with vScreen.X = -1920 gives 120.
                        value["x"] = (int)value["x"] + Math.Abs(vScreen.X);
                        value["y"] = (int)value["y"] + Math.Abs(vScreen.Y);
                        value["width"] = (int)value["width"] - 1;
                        value["height"] = (int)value["height"] - 1;
                    }
                    applicationWindowsData = JsonSerializer.Serialize(list);

                    // A fresh webview must navigate first; an already loaded page is initialized
                    // again directly.
                    if (reloadNeeded)
                    {
                        LoadHtml(); // triggers OnNavigationComplete after load
                    }
                    else OnNavigationComplete();
                }
                catch (Exception ex)
                {
                    Logger.Log("ERROR: SnapToolsWPF.overlay.screenshot.Overlay.Show: " + ex.Message, false);
                    // Retried for a second, for a possibly incomplete webview on first launch; an
                    // error that lasts ends the show and adds the key listener back.
                    if (retries < 10)
                    {
                        await Task.Delay(100);
                        Show(data, retries + 1);
                    }
                    else App.keyListener.Add();
                }
            }
            else
            {
                // The retries value is not passed on here, so the wait for readiness has no limit.
                await Task.Delay(100);
                Show(data); // Call is needed for possible incomplete webview on first launch
            }
        }
    }
}
