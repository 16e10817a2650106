using TaldeBex.Services;

namespace TaldeBex.Tests.Capture;

public class ColorFormatTests
{
    [Fact]
    public void FormatColor_GivesHexRgbAndHsl()
    {
        Assert.Equal("#0284C7", ScreenCaptureService.FormatColor(0, 0x02, 0x84, 0xC7));
        Assert.Equal("rgb(2, 132, 199)", ScreenCaptureService.FormatColor(1, 0x02, 0x84, 0xC7));
        Assert.Equal("hsl(200, 98%, 39%)", ScreenCaptureService.FormatColor(2, 0x02, 0x84, 0xC7));
    }

    [Fact]
    public void RgbToHsl_GreyHasNoHueAndNearRedWrapsToZero()
    {
        Assert.Equal((0, 0, 50), ScreenCaptureService.RgbToHsl(128, 128, 128));
        Assert.Equal((0, 100, 50), ScreenCaptureService.RgbToHsl(255, 0, 1));
    }
}
