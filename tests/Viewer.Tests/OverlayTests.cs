using d_Viewer;
using Xunit;

namespace Viewer.Tests;

// The scale ruler. MapPage (WPF) gives ScaleRuleModel the ruler's width and its largest value
// from the viewport resolution; the model places the six ticks and their values that ScaleRuleView draws.
// The magnifier, eyepiece mask and grid are computed inside WPF types (MagCaptureThread, MapPage) and are not run here.
public class OverlayTests
{
    [Fact]
    public void ScaleRuleSpreadsSixTicksAndValuesOverItsWidth()
    {
        var ruler = new ScaleRuleModel { MaxScale = 50, ScaleRuleWidth = 300 };

        // 50 split into five equal steps of 10.
        Assert.Equal(new[] { 0d, 10, 20, 30, 40, 50 }, ruler.ScaleValues);
        // 300 / 5 = 60 px between ticks, each shifted by -2.5: tick i sits at 60i - 2.5.
        Assert.Equal(new[] { -2.5, 57.5, 117.5, 177.5, 237.5, 297.5 }, ruler.ScalePos);
    }
}
