/*
 * Prints one page filled with a PNG image. The static constructor reads the image once from a
 * fixed file path and keeps it as a base64 data URI string. Each page callback decodes that string
 * back into an image and stretches it across the whole page.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;

namespace SnapToolsWPF;

internal static class PrintHelper
{
    private static string base64;

    static PrintHelper()
    {
        var image = Image.FromFile("c:\\temp\\bullseye.png");
        var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        base64 = "data:image/png;base64," + System.Convert.ToBase64String(stream.ToArray());
        stream.Dispose();
        image.Dispose();
    }

    public static void Print()
    {
        PrintDocument printDocument = new PrintDocument();
        printDocument.PrintPage += new PrintPageEventHandler(pd_PrintPage);
        printDocument.Print();
    }

    private static void pd_PrintPage(object sender, PrintPageEventArgs ev)
    {
        // Only the text after the first comma is base64, so the "data:image/png;base64," prefix is
        // cut off before decoding.
        var stream = new MemoryStream(System.Convert.FromBase64String(base64[(base64.IndexOf(",", StringComparison.Ordinal) + 1)..])) { Position = 0 };
        var image = Image.FromStream(stream);

        ev.Graphics.DrawImage(image, ev.PageBounds.X, ev.PageBounds.Y, ev.PageBounds.Width, ev.PageBounds.Height);
        image.Dispose();
        // The image reads from the stream for as long as it lives.
        stream.Dispose();
        ev.HasMorePages = false;
    }
}
