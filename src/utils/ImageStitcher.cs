/*
 * Joins a sequence of overlapping screenshots into one PNG and returns it as a base64 data URI,
 * stacking them top to bottom when direction is 0 and left to right when it is 1. Stitch first
 * gets the overlap of each neighbouring pair from FindRowMatches, which goes through
 * CompareByPixel and the recursive ComparePixelData. That search looks for a band of the next
 * image's leading rows near the end of the previous one. Horizontal stitching reuses the same row
 * search by rotating each bitmap so its columns become rows. Stitch then sizes a clamped canvas
 * and draws each image over the overlapped part of the one before.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace SnapToolsWPF.utils;

internal class ImageStitcher
{
    /// <summary>
    /// Each of the first three bytes of a pixel may differ by up to round(0.15 * 255) = 38 and
    /// still count as equal.
    /// </summary>
    private static readonly int COLOR_TOLERANCE = (int)Math.Round(0.15 * 255);
    private static readonly int MIN_CHUNK_SIZE = 3;
    public static readonly int CANVAS_MAX_AREA = 64 * 1024 * 1024 * 4;
    public static readonly int CANVAS_MAX_SIZE = 0xffff / 2;

    /// <summary>
    /// Holds the byte data of the last image2 so it can serve as image1 of the next pair, which
    /// means each bitmap is read only once; FindRowMatches clears it when it finishes.
    /// </summary>
    private static byte[]? previousImage2PixelData = null;
    public static int previousImageWidth = 0, previousImageHeight = 0;

    /// <summary>
    /// Set by Stitch, and ComparePixelData writes its errors here, so it is only assigned once
    /// Stitch has run.
    /// </summary>
    static StringBuilder log;

    private static int CompareByPixel(Bitmap image1, Bitmap image2, int direction)
    {
        var pixelData1 = previousImage2PixelData == null ? GetPixelData(image1, direction) : previousImage2PixelData;
        var pixelData2 = GetPixelData(image2, direction);
        previousImage2PixelData = pixelData2;
        // The first search band is a quarter of the new image along the stitch direction, e.g. an
        // image 800 rows tall gives a band of 200 rows.
        var minChunkSize = (int)Math.Floor(direction == 0 ? image2.Height * 0.25 : image2.Width * 0.25);
        return ComparePixelData(pixelData1, pixelData2, image1, direction, minChunkSize);
    }

    private static int ComparePixelData(byte[] pixelData1, byte[] pixelData2, Bitmap image1, int direction, int chunkSize, byte[]? newChunk = null, int rowShift = -1)
    {
        try
        {
            // Bytes per row at 4 bytes per pixel; for direction 1 the rotated bitmap's row length
            // comes from the original height.
            int rowLength = (direction == 0 ? image1.Width : image1.Height) * 4;

            // Row 0 of image2 is skipped, so the band is rows 1 to chunkSize.
            var chunk = newChunk == null ? pixelData2[rowLength..(rowLength + rowLength * chunkSize)] : newChunk;
            for (int i = chunkSize, d = direction == 0 ? image1.Height : image1.Width; i < d; i++)
            {
                // The candidate position starts i rows before the end of image1, so the smallest
                // overlap is tried first and the first match wins.
                var index1 = pixelData1.Length - rowLength * i;
                var index2 = index1 + rowLength * chunkSize;

                var foundMatch = true;
                for (int j = 0, len = index2 - index1; j < len; j += 4)
                {
                    // Only the first three bytes of each pixel are compared and the fourth is
                    // ignored; one byte outside tolerance rejects this offset.
                    if (!Equals(pixelData1[index1 + j],     chunk[j],
                                pixelData1[index1 + j + 1], chunk[j + 1],
                                pixelData1[index1 + j + 2], chunk[j + 2]))
                    {
                        foundMatch = false;
                        break;
                    }
                }
                if (foundMatch)
                {
                    // The chunk starts at image2's row 1, after the leading rows dropped by
                    // FindPreferredRow, so those rows are added back to the overlap.
                    return rowShift == -1 ? i + 1 : i + 1 + rowShift;
                }
            }

            // When even the smallest band found no offset, -1 is returned, which FindRowMatches
            // turns into zero overlap.
            if (chunkSize <= MIN_CHUNK_SIZE)
            {
                return -1;
            }

            // Halves the band but never goes below MIN_CHUNK_SIZE, e.g. 200 → 100 → 50 → 25 → 13 →
            // 7 → 4 → 3, after which the next miss returns -1.
            var nextChunkSize = (int)Math.Max(MIN_CHUNK_SIZE, Math.Ceiling(chunkSize * 0.5));
            if (newChunk != null)
            {
                newChunk = newChunk[0..(nextChunkSize * rowLength)];
            }
            else
            {
                // On the first shrink only, the band is moved to start at the first row that is
                // not a single colour.
                rowShift = FindPreferredRow(chunk, rowLength);
                if (rowShift != 0)
                {
                    // If leading rows were skipped, the band keeps every row after them instead of
                    // being halved, e.g. chunkSize 200 with rowShift 30 keeps rows 30 to 199 (170
                    // rows), while rowShift 0 keeps rows 0 to 99.
                    nextChunkSize = chunkSize - rowShift;
                }
                newChunk = chunk[(rowShift * rowLength)..((rowShift + nextChunkSize) * rowLength)];
            }
            
            return ComparePixelData(pixelData1, pixelData2, image1, direction, nextChunkSize, newChunk, rowShift);
        }
        catch (Exception ex)
        {
            // Any failure, such as a slice past the end of an array, is logged and then reported
            // as no match.
            log.Append($"\nERROR: ImageStitcher.ComparePixelData: {ex.Message}");
        }
        return -1;
    }

    static bool Equals(int r1, int r2, int g1, int g2, int b1, int b2)
    {
        return Math.Abs(r1 - r2) <= COLOR_TOLERANCE && 
               Math.Abs(g1 - g2) <= COLOR_TOLERANCE && 
               Math.Abs(b1 - b2) <= COLOR_TOLERANCE;
    }

    /// <summary>
    /// Returns the bitmap's locked bytes row by row; for direction 1 the bitmap is first turned 90
    /// degrees so its columns become rows, then turned back so the caller's bitmap keeps its
    /// orientation.
    /// </summary>
    internal static byte[] GetPixelData(Bitmap image, int direction)
    {
        if (direction == 1)
        {
            image.RotateFlip(RotateFlipType.Rotate90FlipNone);
        }

        var bitmapData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, image.PixelFormat);
        var pointer = bitmapData.Scan0;
        var numBytes = Math.Abs(bitmapData.Stride) * image.Height;

        var rgbValues = new byte[numBytes];
        System.Runtime.InteropServices.Marshal.Copy(pointer, rgbValues, 0, numBytes);
        image.UnlockBits(bitmapData);

        if (direction == 1)
        {
            image.RotateFlip(RotateFlipType.Rotate270FlipNone);
        }

        return rgbValues;
    }

    /// <summary>
    /// Returns the index of the first row with a pixel outside tolerance of that row's first pixel,
    /// or 0 when every row is uniform.
    /// </summary>
    private static int FindPreferredRow(byte[] chunk, int rowLength)
    {
        for (int r = 0; r < chunk.Length / rowLength; ++r)
        {
            var row = r * rowLength;
            var r0 = chunk[row];
            var g0 = chunk[row + 1];
            var b0 = chunk[row + 2];
            for (int i = 4; i < rowLength; i += 4)
            {
                var index = r * rowLength + i;
                if (!Equals(r0, chunk[index], g0, chunk[index + 1], b0, chunk[index + 2]))
                {
                    return r;
                }
            }
        }
        return 0;
    }


    private static List<int> FindRowMatches(List<Bitmap> bmps, int direction)
    {
        var rowMatches = new List<int>();

        var image1 = bmps[0];
        for (int i = 1, c = bmps.Count; i < c; i++)
        {
            var image2 = bmps[i];
            var r = CompareByPixel(image1, image2, direction);
            // A failed search (-1) becomes 0, so that pair is placed end to end.
            rowMatches.Add(r == -1 ? 0 : r);
            image1 = image2;
        }
        previousImage2PixelData = null;
        return rowMatches;
    }

    public static string Stitch(List<Bitmap> bmps, int direction, StringBuilder log)
    {
        ImageStitcher.log = log;

        var finalWidth = 0;
        var finalHeight = 0;
        // This size ignores overlap: it sums the lengths along the stitch direction and takes the
        // other side from the last bitmap.
        foreach (var bmp in bmps)
        {
            if (direction == 0)
            {
                finalWidth = bmp.Width;
                finalHeight += bmp.Height;
            }
            else
            {
                finalWidth += bmp.Width;
                finalHeight = bmp.Height;
            }
        }

        log.Append("> Determining row matches...");
        var rowMatches = FindRowMatches(bmps, direction);

        foreach (var rowMatch in rowMatches)
        {
            if (direction == 0)
            {
                finalHeight -= rowMatch;
            }
            else
            {
                finalWidth -= rowMatch;
            }
        }
        log.AppendLine("finished");

        // Caps each side at CANVAS_MAX_SIZE; if the area is still above CANVAS_MAX_AREA, only the
        // stitched side is shortened, e.g. a width of 10000 and a height of 32767 give height
        // floor(268435456 / 10000) = 26843.
        var canvasWidth = finalWidth > CANVAS_MAX_SIZE ? CANVAS_MAX_SIZE : finalWidth;
        var canvasHeight = finalHeight > CANVAS_MAX_SIZE ? CANVAS_MAX_SIZE : finalHeight;

        if (canvasWidth * canvasHeight > CANVAS_MAX_AREA)
        {
            if (direction == 0)
            {
                canvasHeight = (int)(Math.Floor(CANVAS_MAX_AREA / (double)canvasWidth));
            }
            else
            {
                canvasWidth = (int)(Math.Floor(CANVAS_MAX_AREA / (double)canvasHeight));
            }
        }

        var image1 = bmps[0];
        var canvas = new Bitmap(canvasWidth, canvasHeight);
        var canvasGraphics = Graphics.FromImage(canvas);

        previousImageWidth = canvasWidth;
        previousImageHeight = canvasHeight;

        log.Append("> Drawing first image...");
        canvasGraphics.DrawImage(image1, 0, 0);
        log.AppendLine("finished");

        // Drawing continues just past the first image; each later image steps back by its overlap,
        // is drawn over the shared rows, then advances by its own size, e.g. heights 800 and 800
        // with overlap 201 put the second image at y = 599.
        var x = direction == 0 ? 0 : image1.Width;
        var y = direction == 0 ? image1.Height : 0;

        log.Append("> Drawing consecutive images...");
        for (int i = 1, c = bmps.Count; i < c; i++)
        {
            var rowMatch = rowMatches[i - 1];
            if (direction == 0)
            {
                y -= rowMatch;
            }
            else
            {
                x -= rowMatch;
            }

            var image2 = bmps[i];
            canvasGraphics.DrawImage(image2, x, y);
            if (direction == 0)
            {
                y += image2.Height;
            }
            else
            {
                x += image2.Width;
            }

            // Once the next position falls past the clamped canvas, no further images are drawn.
            if (x >= canvasWidth || y >= canvasHeight)
            {
                break;
            }
        }
        log.AppendLine("finished");

        var stream = new MemoryStream();
        canvas.Save(stream, ImageFormat.Png);
        var result = System.Convert.ToBase64String(stream.ToArray());
        stream.Dispose();
        canvasGraphics.Dispose();
        canvas.Dispose();
        return $"data:image/png;base64,{result}";
    }
}
