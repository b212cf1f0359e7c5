/*
 * Wraps Win32, WinForms and WinRT calls for screen capture, display and window queries, OCR,
 * saving files and scrolling capture. Most query methods return either a plain object or its JSON
 * text, chosen by a json flag. Every capture goes through Capture, which returns null on failure.
 * ToDataUrl turns bitmaps into PNG data URLs, and FromDataUrl turns them back into bytes for
 * writing. GrabRegionScroll shares the static stop flag with GrabRegionScrollStop and the static
 * file list with its callers, hands stitching to ImageStitcher, and shows notifications through
 * the WPF dispatcher.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.System.UserProfile;

namespace SnapToolsWPF.utils;

internal class Utilities
{
    /// <summary>
    /// Passed to SetProcessDpiAwareness; the values match the Win32 PROCESS_DPI_AWARENESS enum.
    /// </summary>
    public enum PROCESS_DPI_AWARENESS
    {
        Process_DPI_Unaware = 0,
        Process_System_DPI_Aware = 1,
        Process_Per_Monitor_DPI_Aware = 2
    }

    /// <summary>
    /// Sequential layout matches the Win32 RECT in memory; Right and Bottom are exclusive, so Right
    /// - Left is the width.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// cbSize must hold the struct's size before GetCursorInfo is called, as DrawPointer sets it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO
    {
        public int cbSize;
        public int flags;
        public IntPtr hCursor;
        public Point ptScreenPos;
    }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    private const int CURSOR_SHOWING = 0x0001;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;
    private const uint GA_ROOT = 2;
    private const uint MOUSEEVENTF_WHEEL = 0x0800;
    private const uint MOUSEEVENTF_HWHEEL = 0x1000;
    /// <summary>
    /// One wheel notch; GrabRegionScroll sends exactly one per step.
    /// </summary>
    private const int WHEEL_DELTA = 120;
    /// <summary>
    /// Milliseconds the scrolled content is given to settle before the next capture.
    /// </summary>
    private const int GRAB_REGION_SCROLL_WAIT = 250;

    [DllImport("shcore.dll")]
    public static extern int SetProcessDpiAwareness(PROCESS_DPI_AWARENESS value);

    [DllImport("user32.dll")]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, int vk);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern bool SetCursorPos(int X, int Y);

    [DllImport("user32.dll")]
    public static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(Point point);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CURSORINFO pci);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint dwFlags, int dx, int dy, int dwData, UIntPtr dwExtraInfo);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out RECT pvAttribute, int cbAttribute);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);

    /// <summary>
    /// Replaced by a new list at the start of each GrabRegionScroll run, so callers must read it
    /// after that run returns.
    /// </summary>
    public static List<string> grabRegionScrollAdditionalFiles = new List<string>();
    /// <summary>
    /// Polled once per loop pass, so a stop takes effect only after the current scroll, wait and
    /// capture step.
    /// </summary>
    private static bool grabRegionScrollStopped = false;

    /// <summary>
    /// Copies the region from the screen; null when the bitmap cannot be made (e.g. width 0).
    /// </summary>
    public static Bitmap Capture(int x, int y, int width, int height)
    {
        // The Bitmap constructor throws on a zero or negative size, which ends here as null; on
        // success the caller owns and must dispose the bitmap.
        try
        {
            Bitmap bitmap = new Bitmap(width, height);
            using Graphics graphics = Graphics.FromImage(bitmap);
            graphics.CopyFromScreen(x, y, 0, 0, bitmap.Size);
            return bitmap;
        }
        catch (Exception e)
        {
            Logger.Log("ERROR: SnapToolsWPF.utils.Utilities.Capture: " + e.Message, true);
            return null;
        }
    }

    /// <summary>
    /// The region as a PNG data URL; "" when it cannot be captured.
    /// </summary>
    public static string GrabRegion(int x, int y, int width, int height, bool drawPointer = false)
    {
        using Bitmap bitmap = Capture(x, y, width, height);
        // A using declaration accepts null and disposes nothing in that case.
        if (bitmap == null)
        {
            return "";
        }
        if (drawPointer)
        {
            using Graphics graphics = Graphics.FromImage(bitmap);
            DrawPointer(graphics, x, y);
        }
        return ToDataUrl(bitmap);
    }

    /// <summary>
    /// Draws the mouse pointer where it is on screen; (x, y) is the image's top-left in screen
    /// coordinates.
    /// </summary>
    public static void DrawPointer(Graphics graphics, int x, int y)
    {
        CURSORINFO info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        // The flag must equal CURSOR_SHOWING exactly, so a hidden cursor is not drawn.
        if (GetCursorInfo(ref info) && info.flags == CURSOR_SHOWING)
        {
            Cursor cursor = new Cursor(info.hCursor);
            // Screen coordinates become image coordinates by subtracting the image origin and the
            // hotspot. Example: cursor at (500, 300), image at (400, 200), hotspot (5, 5) gives a
            // draw at (95, 95).
            cursor.Draw(graphics, new Rectangle(info.ptScreenPos.X - x - cursor.HotSpot.X, info.ptScreenPos.Y - y - cursor.HotSpot.Y, cursor.Size.Width, cursor.Size.Height));
        }
    }

    public static object GetVirtualScreen(bool json)
    {
        Rectangle bounds = SystemInformation.VirtualScreen;
        // Without json, the Rectangle comes back boxed and callers must cast it.
        return json ? JsonSerializer.Serialize(ToJsonObject(bounds)) : bounds;
    }

    public static object GetDisplayBoundsAtMousePosition(bool json)
    {
        Rectangle bounds = Screen.FromPoint(Cursor.Position).Bounds;
        return json ? JsonSerializer.Serialize(ToJsonObject(bounds)) : bounds;
    }

    public static string GetDisplaysBounds()
    {
        // One entry per screen, in Screen.AllScreens order.
        return JsonSerializer.Serialize(Screen.AllScreens.Select(screen => ToJsonObject(screen.Bounds)));
    }

    public static string GetMousePosition()
    {
        Point position = Cursor.Position;
        return JsonSerializer.Serialize(new { x = position.X, y = position.Y });
    }

    public static double GetDisplayScale()
    {
        // Ratio of the primary screen's width in Screen.Bounds to its width in WPF units. Example:
        // 2560 against 1280 gives 2.0.
        return Screen.PrimaryScreen.Bounds.Width / System.Windows.SystemParameters.PrimaryScreenWidth;
    }

    /// <summary>
    /// Visible top-level windows of other processes, topmost first.
    /// </summary>
    public static object GetApplicationWindowsData(bool json, bool includeMinimized = false, bool includeUntitled = false)
    {
        List<Dictionary<string, object>> windows = new List<Dictionary<string, object>>();
        // EnumWindows visits top-level windows in Z order, and returning true continues the walk;
        // the result is therefore ordered topmost first.
        EnumWindows((hWnd, lParam) =>
        {
            GetWindowThreadProcessId(hWnd, out uint processId);
            // IsIconic is reached only when minimized windows are excluded.
            if (!IsWindowVisible(hWnd) || processId == Environment.ProcessId || (!includeMinimized && IsIconic(hWnd)))
            {
                return true;
            }
            // Most enumerated windows are hidden, so cloaking and title are read only for the rest.
            DwmGetWindowAttribute(hWnd, DWMWA_CLOAKED, out int cloaked, sizeof(int));
            string title = GetWindowTitle(hWnd);
            // A non-zero cloaked value means the DWM keeps the window off screen even though it
            // reports itself visible.
            if (cloaked == 0 && (includeUntitled || title.Length > 0))
            {
                // Extended frame bounds leave out the invisible resize borders, so x, y, width and
                // height match what is seen.
                DwmGetWindowAttribute(hWnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT rect, Marshal.SizeOf<RECT>());
                windows.Add(new Dictionary<string, object>
                {
                    { "title", title },
                    { "x", rect.Left },
                    { "y", rect.Top },
                    { "width", rect.Right - rect.Left },
                    { "height", rect.Bottom - rect.Top }
                });
            }
            return true;
        }, IntPtr.Zero);
        return json ? JsonSerializer.Serialize(windows) : windows;
    }

    public static string GetWindowTitleFromPoint(int x, int y)
    {
        // WindowFromPoint can return a child control; GA_ROOT climbs to its top-level window, so
        // the caption is the window's own title.
        return GetWindowTitle(GetAncestor(WindowFromPoint(new Point(x, y)), GA_ROOT));
    }

    /// <summary>
    /// The index into this list is the language index of the OCR commands.
    /// </summary>
    public static string GetOCRLanguages()
    {
        // The result keeps the order of AvailableRecognizerLanguages, which the OCR language index
        // relies on.
        return JsonSerializer.Serialize(OcrEngine.AvailableRecognizerLanguages.Select(language => new { tag = language.LanguageTag, name = language.DisplayName }));
    }

    public static string GetPreferredLanguages()
    {
        return JsonSerializer.Serialize(GlobalizationPreferences.Languages);
    }

    /// <summary>
    /// Recognised lines joined by "\n", as a JSON string; an empty tag uses the user profile's
    /// languages.
    /// </summary>
    public static async Task<string> PerformOCRAsync(Bitmap bitmap, string languageTag)
    {
        using MemoryStream memory = new MemoryStream();
        // The GDI+ bitmap is re-encoded as PNG into a WinRT stream, because OcrEngine takes a
        // SoftwareBitmap.
        bitmap.Save(memory, ImageFormat.Png);
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(memory.AsRandomAccessStream());
        using SoftwareBitmap softwareBitmap = await decoder.GetSoftwareBitmapAsync();
        OcrEngine engine = languageTag.Length == 0 ? OcrEngine.TryCreateFromUserProfileLanguages() : OcrEngine.TryCreateFromLanguage(new Language(languageTag));
        OcrResult result = await engine.RecognizeAsync(softwareBitmap);
        // Serialising makes the text a quoted JSON string with escaped newlines.
        return JsonSerializer.Serialize(string.Join("\n", result.Lines.Select(line => line.Text)));
    }

    public static void ShowWindowsSettings(string uri)
    {
        // UseShellExecute lets a URI open through its registered handler instead of being started
        // as an executable.
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    }

    /// <summary>
    /// Asks where to save; a data URL is written as its decoded bytes, any other text as text.
    /// </summary>
    public static void DownloadFile(string data, string title, string filter, string fileName)
    {
        using SaveFileDialog dialog = new SaveFileDialog { Title = title, Filter = filter, FileName = fileName };
        // Owned by the active overlay, so the dialog stands above it.
        if (dialog.ShowDialog(Form.ActiveForm) != DialogResult.OK)
        {
            return;
        }
        // A "data:" prefix marks a data URL; FromDataUrl decodes its base64 part.
        if (data.StartsWith("data:"))
        {
            File.WriteAllBytes(dialog.FileName, FromDataUrl(data));
        }
        else
        {
            File.WriteAllText(dialog.FileName, data);
        }
    }

    public static void GrabRegionScrollStop()
    {
        grabRegionScrollStopped = true;
    }

    /// <summary>
    /// Captures the region, scrolls it by one wheel notch at its centre (direction 0 down, 1
    /// right) and captures again until the content stops moving or GrabRegionScrollStop is
    /// called; returns the captures stitched as a PNG data URL. Captures that would pass the
    /// stitcher's canvas limits are saved as filePath with _1, _2... and listed in
    /// grabRegionScrollAdditionalFiles.
    /// </summary>
    public static async Task<string> GrabRegionScroll(int x, int y, int width, int height, int direction, string messageEndReached, string messageLimitReached, string filePath, int delay)
    {
        grabRegionScrollStopped = false;
        grabRegionScrollAdditionalFiles = new List<string>();
        // The delay is given in seconds.
        await Task.Delay(delay * 1000);

        List<Bitmap> bitmaps = new List<Bitmap> { Capture(x, y, width, height) };
        // Wheel input goes to the window under the pointer, so the pointer is put at the region's
        // centre (integer halves: width 301 gives +150).
        SetCursorPos(x + width / 2, y + height / 2);
        while (!grabRegionScrollStopped)
        {
            // A negative vertical delta scrolls down; a positive horizontal delta scrolls right.
            mouse_event(direction == 0 ? MOUSEEVENTF_WHEEL : MOUSEEVENTF_HWHEEL, 0, 0, direction == 0 ? -WHEEL_DELTA : WHEEL_DELTA, UIntPtr.Zero);
            await Task.Delay(GRAB_REGION_SCROLL_WAIT);
            Bitmap bitmap = Capture(x, y, width, height);
            // A capture identical to the previous one means the scroll moved nothing. The new
            // capture is dropped and the loop ends.
            if (CompareBitmapsFast(bitmap, bitmaps[^1]))
            {
                bitmap.Dispose();
                ShowNotification(messageEndReached);
                break;
            }

            // The captures laid edge to edge are the most the stitched image can measure.
            long length = (long)(direction == 0 ? height : width) * (bitmaps.Count + 1);
            if (length > ImageStitcher.CANVAS_MAX_SIZE || length * (direction == 0 ? width : height) > ImageStitcher.CANVAS_MAX_AREA)
            {
                // Example: C:\shots\a.png gives C:\shots\a_1.png, then a_2.png on the next flush.
                string file = Path.Join(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + "_" + (grabRegionScrollAdditionalFiles.Count + 1) + Path.GetExtension(filePath));
                // Stitch disposes the flushed bitmaps, so the list is replaced right after.
                File.WriteAllBytes(file, FromDataUrl(Stitch(bitmaps, direction)));
                grabRegionScrollAdditionalFiles.Add(file);
                bitmaps = new List<Bitmap>();
                ShowNotification(messageLimitReached);
            }
            // The current capture starts the new part, so the next part continues from where the
            // saved one stopped.
            bitmaps.Add(bitmap);
        }
        // Only the last part is returned; earlier parts are on disk and listed in
        // grabRegionScrollAdditionalFiles.
        return Stitch(bitmaps, direction);
    }

    private static string Stitch(List<Bitmap> bitmaps, int direction)
    {
        StringBuilder log = new StringBuilder();
        // ImageStitcher writes its diagnostics into log, which is then logged as one entry.
        string result = ImageStitcher.Stitch(bitmaps, direction, log);
        Logger.Log(log.ToString());
        // Every bitmap is disposed once stitched, so the caller's list must not be used
        // afterwards.
        bitmaps.ForEach(bitmap => bitmap.Dispose());
        return result;
    }

    private static bool CompareBitmapsFast(Bitmap bitmap1, Bitmap bitmap2)
    {
        // True only when both pixel arrays have the same length and every byte matches.
        return ImageStitcher.GetPixelData(bitmap1, 0).AsSpan().SequenceEqual(ImageStitcher.GetPixelData(bitmap2, 0));
    }

    private static void ShowNotification(string message)
    {
        // Runs the notification on the WPF dispatcher thread and waits for it, wherever the
        // awaiting caller resumed.
        System.Windows.Application.Current.Dispatcher.Invoke(() => overlay.Notification.Show(message, 2000, App.dataSocket));
    }

    private static string GetWindowTitle(IntPtr hWnd)
    {
        // The extra character leaves room for the terminating null that GetWindowText writes; a
        // 5-character title needs capacity 6.
        StringBuilder title = new StringBuilder(GetWindowTextLength(hWnd) + 1);
        GetWindowText(hWnd, title, title.Capacity);
        return title.ToString();
    }

    private static object ToJsonObject(Rectangle bounds)
    {
        return new { x = bounds.X, y = bounds.Y, width = bounds.Width, height = bounds.Height };
    }

    private static string ToDataUrl(Bitmap bitmap)
    {
        using MemoryStream memory = new MemoryStream();
        bitmap.Save(memory, ImageFormat.Png);
        // The prefix is the form FromDataUrl and the data-URL check in DownloadFile expect.
        return "data:image/png;base64," + Convert.ToBase64String(memory.ToArray());
    }

    private static byte[] FromDataUrl(string dataUrl)
    {
        // Everything after the first comma is taken as base64; "data:image/png;base64,AAAA" yields
        // the bytes of "AAAA".
        return Convert.FromBase64String(dataUrl.Substring(dataUrl.IndexOf(',') + 1));
    }
}
