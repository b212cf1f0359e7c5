/*
 * Drives a single hidden status window whose taskbar icon shows recording state. Status wraps one
 * static StatusForm, so Init must run before Show, Hide, Update or Close. Show resets the icon to
 * "pause", and Update swaps it by key. Activating the window runs a script in the overlay. Closing
 * is blocked until Status.Close sets closeAllowed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SnapToolsWPF.utils;

namespace SnapToolsWPF.overlay.video;

internal class StatusForm : Form
{
    public bool closeAllowed = false;

    /// <summary>
    /// The icons load from the working directory when StatusForm is first touched, so all three
    /// files must exist by then. These keys are the only values Update accepts.
    /// </summary>
    public static Dictionary<string, Icon> ICONS = new()
    {
        { "pause", Icon.ExtractAssociatedIcon($"{Utilities.GetCurrentWorkingDirectory()}\\pause.ico") },
        { "record", Icon.ExtractAssociatedIcon($"{Utilities.GetCurrentWorkingDirectory()}\\record.ico") },
        { "stop", Icon.ExtractAssociatedIcon($"{Utilities.GetCurrentWorkingDirectory()}\\stop.ico") },
    };

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00000200;
            return cp;
        }
    }

    public StatusForm()
    {
        var dwmValue = 1;
        Utilities.DwmSetWindowAttribute(Handle, 20, ref dwmValue, Marshal.SizeOf(dwmValue));
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        Overlay.ExecuteScriptAsync("Controls.show()");
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Every close request is cancelled but the one from Status.Close.
        e.Cancel = !closeAllowed;
        base.OnFormClosing(e);
    }
}

internal class Status
{
    static StatusForm form;
    public static void Init()
    {
        form = new StatusForm
        {
            ControlBox = false,
            Opacity = 0
        };

        form.FormClosed += (sender, e) =>
        {
        };
    }

    public static void Close()
    {
        // Posting defers the close to the current context's queue. The flag is set just before
        // Close so that OnFormClosing lets this one request through.
        System.Threading.SynchronizationContext.Current.Post(_ =>
        {
            form.closeAllowed = true;
            form.Close();
        }, null);
    }

    public static void Hide() => form.Hide();

    public static void Show()
    {
        form.Icon = StatusForm.ICONS["pause"];
        form.Show();
    }

    public static void Update(string status)
    {
        // An unknown status throws KeyNotFoundException and leaves the current icon in place.
        form.Icon = StatusForm.ICONS[status];
    }
}
