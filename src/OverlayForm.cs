using System.Windows.Forms;

namespace SnapToolsWPF;

/// <summary>
/// Borderless window of the overlays; with canActivate false it is shown without taking the focus.
/// </summary>
internal class OverlayForm : Form
{
    private const int WS_EX_NOACTIVATE = 0x08000000;

    private readonly bool canActivate;

    public OverlayForm(bool canActivate)
    {
        this.canActivate = canActivate;
        FormBorderStyle = FormBorderStyle.None;
    }

    protected override bool ShowWithoutActivation => !canActivate;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams createParams = base.CreateParams;
            if (!canActivate)
            {
                createParams.ExStyle |= WS_EX_NOACTIVATE;
            }
            return createParams;
        }
    }
}
