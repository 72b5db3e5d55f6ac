// The chart's rules, apart from the screen.
using PortalAtlas;
using Xunit;

namespace PortalAtlas.Tests;

public class PortalChartTests
{
    [Fact]
    public void FitTakesTheScaleThatFitsBothAxesAroundTheCentre()
    {
        PortalChart.Fit(new[] { -100f, 300f }, new[] { 0f, 200f }, 1920f, 1080f, 216f, out float scale, out float x, out float z);
        Assert.Equal(3.24f, scale, 0.0001f);
        Assert.Equal((100f, 100f), (x, z));

        // Margins wider than the screen leave one pixel, and the scale stops at its minimum.
        PortalChart.Fit(new[] { 0f, 400f }, new[] { 0f, 0f }, 100f, 100f, 100f, out scale, out x, out z);
        Assert.Equal(PortalChart.MinScale, scale);
    }

    [Fact]
    public void FitWithoutASpanOrPoints()
    {
        PortalChart.Fit(new[] { 5f }, new[] { 7f }, 1920f, 1080f, 216f, out float scale, out float x, out float z);
        Assert.Equal((PortalChart.MaxScale, 5f, 7f), (scale, x, z));
        PortalChart.Fit(new float[0], new float[0], 1920f, 1080f, 216f, out scale, out x, out z);
        Assert.Equal((1f, 0f, 0f), (scale, x, z));
        PortalChart.Fit(new[] { 1f, 2f }, new[] { 1f }, 1920f, 1080f, 216f, out scale, out x, out z);
        Assert.Equal((1f, 0f, 0f), (scale, x, z));
    }

    [Fact]
    public void ToWorldUndoesToScreenWithNorthUp()
    {
        // With scale 2 centred on (10, 20) on a 1920×1080 screen, x maps to 960 + (30 − 10) × 2 =
        // 1000 and y to 540 − (40 − 20) × 2 = 500, so a larger z is drawn higher.
        PortalChart.ToScreen(30f, 40f, 2f, 10f, 20f, 1920f, 1080f, out float sx, out float sy);
        Assert.Equal((1000f, 500f), (sx, sy));
        PortalChart.ToWorld(sx, sy, 2f, 10f, 20f, 1920f, 1080f, out float x, out float z);
        Assert.Equal((30f, 40f), (x, z));
    }

    [Fact]
    public void ZoomKeepsThePointUnderTheCursorAndClamps()
    {
        float scale = 2f, x = 0f, z = 0f;
        // Before zooming, the cursor 100 px right of centre is over world x = 50. After scaling to
        // 2.4, the centre moves so that 50 stays under it.
        PortalChart.Zoom(1.2f, 1060f, 540f, 1920f, 1080f, ref scale, ref x, ref z);
        Assert.Equal(2.4f, scale, 0.0001f);
        Assert.Equal(50f - 100f / 2.4f, x, 0.001f);

        // A factor of 10 is clamped to MaxScale, yet the world point under this cursor still comes
        // out where it was before the zoom.
        PortalChart.Zoom(10f, 1060f, 440f, 1920f, 1080f, ref scale, ref x, ref z);
        Assert.Equal(PortalChart.MaxScale, scale);
        PortalChart.ToWorld(1060f, 440f, scale, x, z, 1920f, 1080f, out float underX, out float underZ);
        Assert.Equal(50f, underX, 0.001f);
        Assert.Equal(100f / 2.4f, underZ, 0.001f);
    }

    [Fact]
    public void PanFollowsTheCursor()
    {
        float x = 0f, z = 0f;
        // Dragging 10 px right and 10 px down at scale 2 moves the centre 5 units west and 5
        // north, so the map moves with the cursor.
        PortalChart.Pan(10f, 10f, 2f, ref x, ref z);
        Assert.Equal((-5f, 5f), (x, z));
    }

    [Fact]
    public void NearestTakesTheClosestWithinTheRadiusAndTheLaterOnATie()
    {
        float[] xs = { 0f, 10f, 10f }, ys = { 0f, 0f, 0f };
        // From (9, 0), points 1 and 2 both lie 1 unit away, and the tie goes to the later index.
        Assert.Equal(2, PortalChart.Nearest(xs, ys, 9f, 0f, 5f));
        Assert.Equal(0, PortalChart.Nearest(xs, ys, 2f, 0f, 5f));
        Assert.Equal(-1, PortalChart.Nearest(xs, ys, 100f, 100f, 5f));
    }

    [Fact]
    public void CompassGivesEightPointsClockwiseFromNorth()
    {
        // A vector this short gets no compass point.
        Assert.Equal("", PortalChart.Compass(0.2f, -0.4f));
        Assert.Equal("N", PortalChart.Compass(0f, 10f));
        Assert.Equal("W", PortalChart.Compass(-10f, 0f));
        Assert.Equal("SE", PortalChart.Compass(10f, -10f));
    }

    [Fact]
    public void DistanceRoundsToTensThenKilometres()
    {
        // 994 rounds to 990, while 995 rounds to 1000 and is shown in kilometres.
        Assert.Equal("990 m", PortalChart.Distance(994f));
        Assert.Equal("1.0 km", PortalChart.Distance(995f));
        Assert.Equal("1.2 km", PortalChart.Distance(1234f));
        Assert.Equal("0 m", PortalChart.Distance(-3f));
    }
}
