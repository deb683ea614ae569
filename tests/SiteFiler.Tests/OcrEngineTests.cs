using SiteFiler.Core;

namespace SiteFiler.Tests;

public class OcrEngineTests
{
    [Fact]
    public void PermitAndTicketNumberTagsTakeTheNumberNotAWord()
    {
        var (_, permit) = OcrEngine.ClassifyContractorText("BUILDING PERMIT\nPERMIT NO. BP-2024-0153", "IMG_1.jpg");
        var (_, card) = OcrEngine.ClassifyContractorText("PERMIT CARD", "IMG_2.jpg");
        var (_, ticket) = OcrEngine.ClassifyContractorText("DELIVERY TICKET\nTICKET # 48213", "IMG_3.jpg");

        Assert.Contains("Permit #BP-2024-0153", permit);
        Assert.DoesNotContain(card, t => t.StartsWith("Permit #"));
        Assert.Contains("Ticket #48213", ticket);
    }

    [Fact]
    public void PermitsOutrankReceiptsAndStrengthAndVolumeAreTagged()
    {
        var (kind, tags) = OcrEngine.ClassifyContractorText("PERMIT POSTED\nRECEIPT 4000 PSI MIX 10 CUBIC YARDS", "IMG_4.jpg");

        Assert.Equal(ContractorDocKind.PermitCard, kind);
        Assert.Contains("Permit Card", tags);
        Assert.Contains("4000 PSI", tags);
        Assert.Contains("10 CY", tags);
    }

    [Fact]
    public async Task BatchOcrReadsASidecarAndClassifiesThePhoto()
    {
        using var tmp = new TempDir();
        var photo = tmp.Photo("IMG_5.jpg");
        File.WriteAllText(photo.SourcePath + ".ocr.txt", "READY MIX DELIVERY TICKET\n");

        await OcrEngine.RunBatchOcrAsync([photo], null, CancellationToken.None);

        Assert.Equal("READY MIX DELIVERY TICKET", photo.OcrText);
        Assert.Equal(ContractorDocKind.DeliveryTicket, photo.DocKind);
    }
}
