using System;
using System.Drawing;
using System.IO;
using System.Linq;
using FBTrafficMonitorLib;
using Xunit;
using static Harness;

public class ControlTests : ControlTest
{
    [Fact]
    public void StartReadsControlUrlAndMaximaThenDrawsBothCurves()
    {
        Router.Start();
        FritzBoxTrafficMonitorAppControl c = Show();
        c.SetFritzBoxIP("localhost");
        c.SetUpdateInterval(2);
        // Counting before Start lets the later check show that Start itself fetched the
        // description again.
        int iDescriptions = Router.Count("GET /igddesc.xml");
        c.Start();
        // The maxima reach the tooltip only after the link properties were read; 10 s covers the
        // description fetch plus a first poll at the 2 s interval.
        Assert.True(WaitFor(() => ToolTipText(c).Contains("DSL Upload: max. 0.001 kB/s"), 10000));
        Assert.Contains("DSL Download: max. 0.002 kB/s", ToolTipText(c));
        Assert.True(Router.Count("GET /igddesc.xml") > iDescriptions);
        // Shortening the interval to 0.2 s lets five further polls arrive within the waits of
        // Samples.
        c.SetUpdateInterval(0.2);
        int iSamples = Router.Count("POST /control/WANCommonInterfaceConfig GetAddonInfos");
        Samples(c, 5);
        Assert.True(Router.Count("POST /control/WANCommonInterfaceConfig GetAddonInfos") >= iSamples + 5);
        Bitmap b = Shot(c);
        // Any real traffic exceeds the tiny maxima, so both curves fill many pixels; no red in the
        // upper half means no error overlay.
        Assert.True(Count(b, Up, Upper) > 50);
        Assert.True(Count(b, Down, Lower) > 50);
        Assert.Equal(0, Count(b, Color.Red, Upper));
    }

    [Fact]
    public void EachTickSendsSampleToGraphAndTotalsToToolTip()
    {
        // Started(1) waits for one poll and then one more sample before returning.
        FritzBoxTrafficMonitorAppControl c = Started(1);
        Bitmap before = Shot(c);
        string strTip = ToolTipText(c);
        Samples(c, 2);
        Bitmap after = Shot(c);
        Assert.NotEqual(strTip, ToolTipText(c));
        // "Total Upload: 0.000 kB" is the text seen after Stop; after two samples the total must
        // have moved away from it.
        Assert.DoesNotContain("Total Upload: 0.000 kB", ToolTipText(c));
        // More download pixels in the lower half show the history growing with each sample.
        Assert.True(Count(after, Down, Lower) > Count(before, Down, Lower));
    }

    [Fact]
    public void StopEndsPollingAndShowsOffline()
    {
        FritzBoxTrafficMonitorAppControl c = Started();
        c.Stop();
        // The 300 ms pause lets a poll already in flight finish before the baseline count is
        // taken.
        WaitFor(() => false, 300);
        int iRequests = Router.Count("GetAddonInfos");
        // At the 0.2 s interval one second would bring about five polls, so an unchanged count
        // shows that polling stopped.
        WaitFor(() => false, 1000);
        Assert.Equal(iRequests, Router.Count("GetAddonInfos"));
        Bitmap b = Shot(c);
        // Red in the graph halves is the offline overlay, and the totals read zero at the same
        // time.
        Assert.True(Count(b, Color.Red, Upper) + Count(b, Color.Red, Lower) > 10);
        Assert.Contains("Total Upload: 0.000 kB", ToolTipText(c));
        c.Terminate();
        Assert.True(c.IsDisposed);
    }

    [Fact]
    public void SetFritzBoxIPToAnotherHostStopsPollingAndTheSameHostDoesNot()
    {
        FritzBoxTrafficMonitorAppControl c = Started();
        // The control is first given the host it already polls, and the test then waits for two
        // more polls.
        c.SetFritzBoxIP("localhost");
        Samples(c, 2);
        // A different host name must stop polling, checked as in the Stop test by an unchanged
        // count over one second.
        c.SetFritzBoxIP("router.localhost");
        WaitFor(() => false, 300);
        int iRequests = Router.Count("GetAddonInfos");
        WaitFor(() => false, 1000);
        Assert.Equal(iRequests, Router.Count("GetAddonInfos"));
    }

    [Fact]
    public void SetUpdateIntervalChangesThePollRate()
    {
        // At 0.1 s about 15 polls fit in 1.5 s; requiring only 7 leaves room for request latency
        // and timer jitter.
        FritzBoxTrafficMonitorAppControl c = Started(1, 0.1);
        int iFirst = Router.Count("GetAddonInfos");
        WaitFor(() => false, 1500);
        int iFast = Router.Count("GetAddonInfos") - iFirst;
        c.SetUpdateInterval(1);
        // The 200 ms pause lets a poll scheduled under the old interval pass before the new
        // baseline is taken.
        WaitFor(() => false, 200);
        iFirst = Router.Count("GetAddonInfos");
        WaitFor(() => false, 1500);
        Assert.True(iFast >= 7, "fast " + iFast);
        // At a 1 s interval, 1.5 s holds one or two polls, far from the seven of the fast rate.
        Assert.True(Router.Count("GetAddonInfos") - iFirst <= 2);
    }

    [Fact]
    public void SwitchUpperBottomSwapsTheHalves()
    {
        FritzBoxTrafficMonitorAppControl c = Started();
        Bitmap b = Shot(c);
        // By default the upload curve is in the upper half and the download curve in the lower
        // half.
        Assert.True(Count(b, Up, Upper) > 50 && Count(b, Down, Upper) == 0);
        c.SwitchUpperBottom(true);
        b = Shot(c);
        Assert.True(Count(b, Down, Upper) > 50 && Count(b, Up, Upper) == 0);
        Assert.True(Count(b, Up, Lower) > 50 && Count(b, Down, Lower) == 0);
    }

    [Fact]
    public void IconPathsLoadIconsFromFiles()
    {
        FritzBoxTrafficMonitorAppControl c = Show();
        // Each temp file gets a 16x16 single-colour PNG of 256 pixels, so more than 200 matching
        // pixels show that the icon was drawn.
        string strUp = Path.GetTempFileName(), strDown = Path.GetTempFileName();
        using (Bitmap icon = new Bitmap(16, 16))
        {
            Graphics.FromImage(icon).Clear(Color.Magenta);
            icon.Save(strUp, System.Drawing.Imaging.ImageFormat.Png);
            Graphics.FromImage(icon).Clear(Color.Cyan);
            icon.Save(strDown, System.Drawing.Imaging.ImageFormat.Png);
        }
        c.SetUpIconPath(strUp);
        c.SetDownIconPath(strDown);
        // A path that does not exist follows the valid one, and the magenta check below expects
        // the earlier icon to remain.
        c.SetUpIconPath("/nonexistent.png");
        Bitmap b = Shot(c);
        // The left half of the title and label rows holds the up icon, and the right half holds
        // the down icon.
        Assert.True(Count(b, Color.Magenta, new Rectangle(0, 0, 78, 45)) > 200);
        Assert.True(Count(b, Color.Cyan, new Rectangle(78, 0, 78, 45)) > 200);
    }

    [Fact]
    public void HtmlColorsPaintTheirParts()
    {
        FritzBoxTrafficMonitorAppControl c = Started();
        c.SetHTMLColorUp("#FF0000");
        c.SetHTMLColorDown("#0000FF");
        c.SetHTMLColorGrid("#00FF00");
        c.SetHTMLColorBorder("#FFFF00");
        c.SetHTMLColorBackground("#FFFFFF");
        c.SetHTMLColorTitle("#FF00FF");
        // The title must stay magenta below, so a string that is not a colour leaves the previous
        // colour in place.
        c.SetHTMLColorTitle("no colour");
        Bitmap b = Shot(c);
        // Pixel (1,1) lies in the background, which must now be white.
        Assert.Equal(Color.White.ToArgb(), b.GetPixel(1, 1).ToArgb());
        Assert.True(Count(b, Color.FromArgb(255, 0, 255), new Rectangle(0, 0, 156, 18)) > 10);
        Assert.True(Count(b, Color.Red, Upper) > 50 && Count(b, Color.Red, Labels) > 10);
        Assert.True(Count(b, Color.Blue, Lower) > 50 && Count(b, Color.Blue, Labels) > 10);
        Assert.True(Count(b, Color.Lime, Upper) > 10);
        // This one-pixel column at x 7 runs down the left edge of both graph halves; 100 of its
        // 110 pixels must be yellow.
        Assert.True(Count(b, Color.Yellow, new Rectangle(7, 53, 1, 110)) > 100);
    }

    [Fact]
    public void MaxBitRatesSetTheScaleGrowOrClamp()
    {
        FritzBoxTrafficMonitorAppControl c = Started();
        // An upstream value of 5 shows as "max. 5.000 kB/s", while the negative downstream value
        // leaves the router's 0.002 kB/s.
        c.SetUpstreamMaxBitRate(5);
        c.SetDownstreamMaxBitRate(-1);
        Samples(c, 8);
        Assert.Contains("DSL Upload: max. 5.000 kB/s", ToolTipText(c));
        Assert.Contains("DSL Download: max. 0.002 kB/s", ToolTipText(c));
        Bitmap b = Shot(c);
        // Download pixels in the top rows of the lower half show the curve reaching the top of its
        // scale, since traffic exceeds 2 bytes/s.
        Assert.True(Count(b, Down, new Rectangle(117, 109, 20, 3)) > 50);
        // With 0 the tooltip must show neither the router's maximum nor the earlier 5 kB/s.
        c.SetUpstreamMaxBitRate(0);
        Samples(c, 2);
        Assert.DoesNotContain("DSL Upload: max. 0.001 kB/s", ToolTipText(c));
        Assert.DoesNotContain("DSL Upload: max. 5.000 kB/s", ToolTipText(c));
    }

    [Fact]
    public void TitleAndFontsChangeTheirText()
    {
        FritzBoxTrafficMonitorAppControl c = Show();
        Rectangle title = new Rectangle(0, 0, 156, 18);
        // The default title is drawn in light gray, and this count is the baseline for the larger
        // font below.
        int iTitle = Count(Shot(c), Color.LightGray, title);
        // An empty title draws no light-gray pixels at all.
        c.SetTitle("");
        Assert.Equal(0, Count(Shot(c), Color.LightGray, title));
        c.SetTitle("WWWWWWWWWWWW");
        c.SetTitleFont(new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel));
        Assert.True(Count(Shot(c), Color.LightGray, title) > iTitle);
        // This is the baseline of upload-coloured pixels in the label row before the larger label
        // font.
        int iLabels = Count(Shot(c), Up, Labels);
        c.SetUpDownFont(new Font("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Pixel));
        Assert.True(Count(Shot(c), Up, Labels) > iLabels);
    }

    [Fact]
    public void ShowAsBitsSwitchesTheUnits()
    {
        FritzBoxTrafficMonitorAppControl c = Started();
        // The bytes screenshot is taken before switching units, so both images show the same
        // samples.
        Bitmap bytes = Shot(c), bits = new Bitmap(c.Width, c.Height);
        c.SetShowAsBits(true);
        // Drawn again before any message is pumped, so the same samples are shown in bits.
        c.DrawToBitmap(bits, new Rectangle(0, 0, c.Width, c.Height));
        // The tooltip is checked after a new sample, once its text carries bit units.
        Samples(c, 1);
        Assert.Contains("DSL Upload: max. ", ToolTipText(c));
        Assert.Contains(" Mbit/s", ToolTipText(c));
        Assert.Contains("Total Upload: ", ToolTipText(c));
        Assert.DoesNotContain("kB/s", ToolTipText(c));
        // At least one pixel in the label row must differ between the two screenshots.
        Assert.True(Enumerable.Range(Labels.Left, Labels.Width).Any(x => Enumerable.Range(Labels.Top, Labels.Height).Any(y => bytes.GetPixel(x, y) != bits.GetPixel(x, y))));
    }

    [Fact]
    public void DeskbandDataPublishesNineLongsUntilTerminate()
    {
        // The control publishes to this file under /dev/shm, where POSIX shared memory appears on
        // Linux.
        string strBlock = "/dev/shm/Fritz!Box-Traffic-MappingObject";
        FritzBoxTrafficMonitorAppControl c = Show();
        c.SetDeskbandDataEnabeld(true);
        c.SetFritzBoxIP("localhost");
        c.SetUpdateInterval(0.2);
        Router.Start();
        c.Start();
        Samples(c, 2);
        long[] first = Read(strBlock);
        Samples(c, 1);
        long[] data = Read(strBlock);
        // The first value is read as DateTime ticks; it must grow between samples and lie within 5
        // s of the current UTC time.
        Assert.True(data[0] > first[0] && Math.Abs(new DateTime(data[0]).Subtract(DateTime.UtcNow).TotalSeconds) < 5);
        Assert.True(data[1] > 0 && data[2] > 0 && data[3] >= data[1] && data[4] >= data[2]);
        // The last four values must equal these fixed numbers.
        Assert.Equal(new long[] { 5151462, 8315972, 1, 1 }, data.Skip(5));
        c.Terminate();
        // Terminate must remove the block.
        Assert.False(File.Exists(strBlock));
    }

    /// <summary>
    /// Reads the block, which must be exactly 72 bytes, as nine Int64 values in machine byte order.
    /// </summary>
    static long[] Read(string strPath)
    {
        byte[] bytes = File.ReadAllBytes(strPath);
        Assert.Equal(72, bytes.Length);
        return Enumerable.Range(0, 9).Select(i => BitConverter.ToInt64(bytes, i * 8)).ToArray();
    }

    [Fact]
    public void ResizeMakesTheHistoryFollowTheWidth()
    {
        FritzBoxTrafficMonitorAppControl c = Started();
        c.Width = 406;
        Samples(c, 1);
        Bitmap b = Shot(c);
        // No download pixels across 300 px from the left edge of the graph, yet some near the
        // right edge, show new samples entering at the right of the wider graph.
        Assert.Equal(0, Count(b, Down, new Rectangle(8, 109, 300, 53)));
        Assert.True(Count(b, Down, new Rectangle(360, 109, 35, 53)) > 10);
    }
}
