using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SiteFiler.Core;

/// <summary>
/// Loads images through WIC and produces a 224×224 center-cropped RGB24 buffer
/// (row-major, three bytes per pixel).
/// </summary>
public static class WindowsImageLoader
{
    /// <summary>Decodes the image downscaled so its shorter side is 224, center-crops it to 224×224 and returns the RGB bytes, or null on failure.</summary>
    public static byte[]? LoadRgb224(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;

            // First open: get native pixel dimensions without decoding pixel data.
            int nativeW, nativeH;
            // FileShare.ReadWrite lets the peek open succeed while another process still has the
            // file open for writing.
            using (var peek = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var peekDecoder = BitmapDecoder.Create(
                    peek,
                    BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);
                var peekFrame = peekDecoder.Frames[0];
                nativeW = peekFrame.PixelWidth;
                nativeH = peekFrame.PixelHeight;
            }

            if (nativeW <= 0 || nativeH <= 0) return null;

            // Second open: let WIC downscale while decoding so the shorter side becomes 224,
            // instead of a full-resolution decode followed by a separate scaling pass.
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption    = BitmapCacheOption.OnLoad;
            bi.CreateOptions  = BitmapCreateOptions.IgnoreColorProfile;
            bi.UriSource      = new Uri(Path.GetFullPath(path), UriKind.Absolute);
            // Only the shorter side is pinned, so WIC keeps the aspect ratio; a 4000×3000 photo
            // decodes to about 299×224.
            if (nativeW <= nativeH) bi.DecodePixelWidth  = PhotoCategorizer.ImageSize;
            else                    bi.DecodePixelHeight = PhotoCategorizer.ImageSize;
            bi.EndInit();
            // Freezing makes the bitmap immutable and usable from threads other than the one that
            // created it.
            bi.Freeze();

            // Convert to RGB24 first, then read the dimensions from the converted bitmap
            // (they can slightly differ from the requested decode size).
            var converted = new FormatConvertedBitmap(bi, PixelFormats.Rgb24, null, 0);
            converted.Freeze();
            int w = converted.PixelWidth;
            int h = converted.PixelHeight;
            // The decoded size is read back because it can miss the requested 224 by a pixel, and
            // every later index comes from w and h.
            if (w <= 0 || h <= 0) return null;

            int stride = w * 3;
            var fullBytes = new byte[stride * h];
            converted.CopyPixels(fullBytes, stride, 0);

            int side   = Math.Min(w, h);
            // Centres the square on the longer axis; for 299×224, side is 224 and cropX0 is 37.
            int cropX0 = (w - side) / 2;
            int cropY0 = (h - side) / 2;

            var rgb = new byte[PhotoCategorizer.ImageSize * PhotoCategorizer.ImageSize * 3];
            for (int y = 0; y < PhotoCategorizer.ImageSize; y++)
            {
                // Nearest-neighbour sampling of the crop square; with side 300, row 223 maps to
                // 223*300/224 = 298, and Math.Min keeps the index at most side - 1.
                int srcY = cropY0 + Math.Min(side - 1, y * side / PhotoCategorizer.ImageSize);
                for (int x = 0; x < PhotoCategorizer.ImageSize; x++)
                {
                    int srcX = cropX0 + Math.Min(side - 1, x * side / PhotoCategorizer.ImageSize);
                    // Stride is w*3 with no padding, matching the buffer passed to CopyPixels.
                    int s = srcY * stride + srcX * 3;
                    int d = (y * PhotoCategorizer.ImageSize + x) * 3;
                    rgb[d]     = fullBytes[s];
                    rgb[d + 1] = fullBytes[s + 1];
                    rgb[d + 2] = fullBytes[s + 2];
                }
            }
            return rgb;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }
}
