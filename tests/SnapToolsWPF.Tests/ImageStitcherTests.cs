using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using SnapToolsWPF.utils;
using Xunit;

namespace SnapToolsWPF.Tests;

/// <summary>
/// Stitches crops of one "page" whose pixels are random, so every row differs clearly from every
/// other and a match can only be the true one; the result must be the page itself.
/// </summary>
public class ImageStitcherTests
{
    private static Bitmap Page(int width, int height, int seed = 1)
    {
        var random = new Random(seed);
        var page = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                page.SetPixel(x, y, Color.FromArgb(255, random.Next(256), random.Next(256), random.Next(256)));
            }
        }
        return page;
    }

    private static Bitmap Crop(Bitmap page, int x, int y, int width, int height)
    {
        return page.Clone(new Rectangle(x, y, width, height), PixelFormat.Format32bppArgb);
    }

    private static Bitmap Stitch(List<Bitmap> bitmaps, int direction)
    {
        string dataUrl = ImageStitcher.Stitch(bitmaps, direction, new StringBuilder());
        Assert.StartsWith("data:image/png;base64,", dataUrl);
        var bytes = Convert.FromBase64String(dataUrl.Substring("data:image/png;base64,".Length));
        return new Bitmap(new MemoryStream(bytes));
    }

    /// <summary>
    /// Asserts that the stitched image is the page's area (x, y, width, height), and that the
    /// stitcher reports that size.
    /// </summary>
    private static void AssertShows(Bitmap page, Bitmap stitched, int width, int height)
    {
        Assert.Equal((width, height), (ImageStitcher.previousImageWidth, ImageStitcher.previousImageHeight));
        Assert.Equal(new Size(width, height), stitched.Size);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                Assert.True(page.GetPixel(x, y).ToArgb() == stitched.GetPixel(x, y).ToArgb(), $"pixel ({x}, {y}) differs");
            }
        }
    }

    [Fact]
    public void VerticalOverlapIsFoundAndRemoved()
    {
        using var page = Page(40, 160);
        // Three captures scrolled by 30 rows each: 70 rows shared between neighbours.
        var captures = new List<Bitmap> { Crop(page, 0, 0, 40, 100), Crop(page, 0, 30, 40, 100), Crop(page, 0, 60, 40, 100) };

        using var stitched = Stitch(captures, 0);

        AssertShows(page, stitched, 40, 160);
    }

    [Fact]
    public void HorizontalOverlapIsFoundAndRemoved()
    {
        using var page = Page(130, 30);
        var captures = new List<Bitmap> { Crop(page, 0, 0, 100, 30), Crop(page, 30, 0, 100, 30) };

        using var stitched = Stitch(captures, 1);

        AssertShows(page, stitched, 130, 30);
    }

    [Fact]
    public void ImagesWithoutOverlapArePlacedEdgeToEdge()
    {
        using var page = Page(40, 200);
        var captures = new List<Bitmap> { Crop(page, 0, 0, 40, 100), Crop(page, 0, 100, 40, 100) };

        using var stitched = Stitch(captures, 0);

        AssertShows(page, stitched, 40, 200);
    }

    [Fact]
    public void LeadingOneColourRowsAreSkippedBeforeMatching()
    {
        using var page = Page(40, 180);
        // The second capture starts with 15 white rows (page rows 80 to 94), and the first holds
        // another white block (rows 30 to 49) where a chunk of white rows alone would match.
        using (var graphics = Graphics.FromImage(page))
        {
            graphics.FillRectangle(Brushes.White, 0, 30, 40, 20);
            graphics.FillRectangle(Brushes.White, 0, 80, 40, 15);
        }
        // 20 shared rows, fewer than the first chunk (a quarter of the height) can find.
        var captures = new List<Bitmap> { Crop(page, 0, 0, 40, 100), Crop(page, 0, 80, 40, 100) };

        using var stitched = Stitch(captures, 0);

        AssertShows(page, stitched, 40, 180);
    }

    [Fact]
    public void CanvasIsClampedAtItsSideLimit()
    {
        using var page = Page(4, 40000);
        var captures = new List<Bitmap> { Crop(page, 0, 0, 4, 20000), Crop(page, 0, 20000, 4, 20000) };

        using var stitched = Stitch(captures, 0);

        AssertShows(page, stitched, 4, ImageStitcher.CANVAS_MAX_SIZE);
    }
}
