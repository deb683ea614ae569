using System.Text;
using SiteFiler.Core;

namespace SiteFiler.Tests;

public class ExifReaderTests
{
    // SOI, a baseline SOF0 frame header for 640 × 480, EOI.
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, 0x01, 0xE0, 0x02, 0x80, 1, 1, 0x11, 0, 0xFF, 0xD9];
    private static readonly DateTimeOffset Taken = new(new DateTime(2024, 3, 15, 14, 22, 33, DateTimeKind.Local));

    private static byte[] Tagged() => ExifReader.InjectExifIntoJpeg(Jpeg, Taken, -33.8688, -70.6693, description: "North wall");

    [Fact]
    public void InjectedExifReadsBack()
    {
        var meta = ExifReader.ReadMetadataFromBuffer(Tagged(), "photo.jpg");

        Assert.Equal(Taken, meta.DateTaken);
        Assert.Equal(-33.8688, meta.Latitude!.Value, 5);
        Assert.Equal(-70.6693, meta.Longitude!.Value, 5);
        Assert.Equal("Samsung SM-S928U", meta.CameraModel);
        Assert.Equal("North wall", meta.EmbeddedComment);
        Assert.Equal("640 × 480", meta.Resolution);
    }

    [Fact]
    public void AUserCommentOffsetNearTheTopOfTheRangeIsPassedOver()
    {
        using var tmp = new TempDir();
        var tagged = Tagged();
        // The Exif sub-IFD's one entry becomes a UserComment whose offset wraps past 2^32.
        var entry = tagged.AsSpan().IndexOf(new byte[] { 0x03, 0x90, 0x02, 0x00 });
        tagged[entry] = 0x86; tagged[entry + 1] = 0x92;
        BitConverter.GetBytes(0xFFFFFFF0u).CopyTo(tagged, entry + 8);
        var path = Path.Combine(tmp.Path, "photo.jpg");
        File.WriteAllBytes(path, tagged);

        var meta = ExifReader.ReadMetadata(path);

        Assert.Equal("Samsung SM-S928U", meta.CameraModel);
        Assert.Equal("North wall", meta.EmbeddedComment);
    }

    [Fact]
    public void NonJpegInputIsReturnedUnchangedAndPngHeadersGiveTheSize()
    {
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0x04, 0x38, 0, 0, 0x09, 0x24];

        Assert.Same(png, ExifReader.InjectExifIntoJpeg(png, Taken, 1, 1));
        Assert.Equal("1080 × 2340", ExifReader.ReadMetadataFromBuffer(png, "shot.png").Resolution);
    }

    [Fact]
    public void FileNamesGiveTheirDateAndTime()
    {
        Assert.Equal(new DateTimeOffset(new DateTime(2024, 3, 15, 14, 22, 33, DateTimeKind.Local)), ExifReader.ParseDateFromFileName("20240315_142233.jpg"));
        Assert.Equal(new DateTimeOffset(new DateTime(2014, 8, 28, 12, 0, 0, DateTimeKind.Local)), ExifReader.ParseDateFromFileName("20140828.jpg"));
        Assert.Null(ExifReader.ParseDateFromFileName("IMG_0042.jpg"));
    }

    [Fact]
    public void AWebpExifChunkIsRead()
    {
        using var tmp = new TempDir();
        var tagged = Tagged();
        var tiff = tagged[12..(4 + (tagged[4] << 8 | tagged[5]))];
        var pad = tiff.Length % 2;
        using (var webp = new MemoryStream())
        {
            webp.Write("RIFF"u8);
            webp.Write(BitConverter.GetBytes(4 + 8 + tiff.Length + pad));
            webp.Write("WEBPEXIF"u8);
            webp.Write(BitConverter.GetBytes(tiff.Length));
            webp.Write(tiff);
            webp.Write(new byte[pad]);
            File.WriteAllBytes(Path.Combine(tmp.Path, "photo.webp"), webp.ToArray());
        }

        var meta = ExifReader.ReadMetadata(Path.Combine(tmp.Path, "photo.webp"));

        Assert.Equal(Taken, meta.DateTaken);
        Assert.Equal(-33.8688, meta.Latitude!.Value, 5);
        Assert.Equal("Samsung SM-S928U", meta.CameraModel);
    }

    [Fact]
    public void SampleHashesTellFilesApart()
    {
        using var tmp = new TempDir();
        string Hash(string name, string text)
        {
            var path = Path.Combine(tmp.Path, name);
            File.WriteAllText(path, text, Encoding.ASCII);
            return ExifReader.ComputeSampleHash(path, text.Length);
        }

        Assert.Equal(Hash("a.jpg", "same bytes"), Hash("b.jpg", "same bytes"));
        Assert.NotEqual(Hash("a.jpg", "same bytes"), Hash("c.jpg", "same bytes!"));
        Assert.Equal("", ExifReader.ComputeSampleHash(Path.Combine(tmp.Path, "missing.jpg"), 10));
    }
}
