using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using SnapToolsWPF.utils;

namespace SnapToolsWPF;

internal class OverlayFormWND : OverlayForm
{
    private long lastTimeStamp = 0;

    /// <summary>
    /// Modifier 1 is Alt, so only Alt+Esc raises WM_HOTKEY; id 0 must match the id freed in Close.
    /// </summary>
    public OverlayFormWND(bool canActivate = true) : base(canActivate)
    {
        // register the global "cancel" keyboard shortcut (ALT+ESC)
        Utilities.RegisterHotKey(Handle, 0, 1, (int)Keys.Escape);
        // without this registration WM_CLIPBOARDUPDATE never arrives
        Utilities.AddClipboardFormatListener(Handle);
    }

    public void Close()
    {
        // Freed before base.Close, while Handle still names the window that owns hotkey id 0.
        Utilities.UnregisterHotKey(Handle, 0);
        base.Close();
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg == 0x031d) // WM_CLIPBOARDUPDATE
        {
            long timeStamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // lastTimeStamp starts at 0, so the first update always passes; the window counts from
            // the last accepted update, not the last dropped one.
            if (timeStamp - lastTimeStamp < 250) // A normal human being shouldn't be able to copy multiple times in 250ms
            {
                return;
            }
            lastTimeStamp = timeStamp;

            var dataObject = Clipboard.GetDataObject();
            // Bitmap is checked first, so content offering both image and text is reported only as
            // an image.
            if (dataObject.GetDataPresent(DataFormats.Bitmap)) // Image content
            {
                App.SendString(App.dataSocket, App.EVENT_CLIPBOARD_NEW_IMAGE);
            }
            else if (dataObject.GetDataPresent(DataFormats.Text)) // Text content
            {
                App.SendString(App.dataSocket, App.EVENT_CLIPBOARD_NEW_TEXT);
            }
        }
        else if (m.Msg == 0x0312) // WM_HOTKEY
        {
            App.CancelCurrentOverlay();
        }
    }
}
