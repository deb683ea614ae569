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
}
