using System.Drawing;
using FBTrafficMonitorLib;
using Xunit;
using static Harness;

public class ErrorPathTests : ControlTest
{
    /// <summary>
    /// The only service listed is Layer3Forwarding with control URL /other, so there is no
    /// WANCommonInterfaceConfig entry to find.
    /// </summary>
    const string Description = "<?xml version=\"1.0\"?><root><serviceList><service><serviceType>urn:schemas-upnp-org:service:Layer3Forwarding:1</serviceType><controlURL>/other</controlURL></service></serviceList></root>";
    const string Link = "<NewWANAccessType>DSL</NewWANAccessType><NewLayer1UpstreamMaxBitRate>8000</NewLayer1UpstreamMaxBitRate><NewLayer1DownstreamMaxBitRate>8000</NewLayer1DownstreamMaxBitRate><NewPhysicalLinkStatus>Up</NewPhysicalLinkStatus>";
    /// <summary>
    /// NewByteSendRate is left out here; prepending it, as the second test does, makes the reply
    /// complete.
    /// </summary>
    const string Addon = "<NewByteReceiveRate>500</NewByteReceiveRate><NewPacketSendRate>1</NewPacketSendRate><NewPacketReceiveRate>1</NewPacketReceiveRate><NewTotalBytesSent>1</NewTotalBytesSent><NewTotalBytesReceived>1</NewTotalBytesReceived><NewAutoDisconnectTime>0</NewAutoDisconnectTime><NewIdleDisconnectTime>0</NewIdleDisconnectTime><NewDNSServer1>a</NewDNSServer1><NewDNSServer2>b</NewDNSServer2><NewVoipDNSServer1>c</NewVoipDNSServer1><NewVoipDNSServer2>d</NewVoipDNSServer2><NewUpnpControlEnabled>1</NewUpnpControlEnabled><NewRoutedBridgedModeBoth>1</NewRoutedBridgedModeBoth>";

    /// <summary>
    /// Sums red pixels over both halves; a total above 10 is taken as the overlay.
    /// </summary>
    static int Red(FritzBoxTrafficMonitorAppControl c)
    {
        Bitmap b = Shot(c);
        return Count(b, Color.Red, Upper) + Count(b, Color.Red, Lower);
    }

    [Fact]
    public void UnreachableRouterShowsTheErrorOverlay()
    {
        // With nothing listening on port 49000, every request fails to connect.
        Router.Stop();
        FritzBoxTrafficMonitorAppControl c = Show();
        c.SetFritzBoxIP("localhost");
        c.Start();
        Assert.True(WaitFor(() => Red(c) > 10, 5000));
    }

    [Fact]
    public void DescriptionWithoutTheServiceUsesTheDefaultControlUrl()
    {
        using (FakeRouter fake = new FakeRouter(Description, Link, "<NewByteSendRate>500</NewByteSendRate>" + Addon))
        {
            FritzBoxTrafficMonitorAppControl c = Show();
            c.SetFritzBoxIP("localhost");
            c.SetUpdateInterval(0.2);
            c.Start();
            // Paths is locked because the listener thread appends to it; three requests to
            // /upnp/control/WANCommonIFC1 show that the control kept polling that default URL.
            Assert.True(WaitFor(() => { lock (fake.Paths) return fake.Paths.FindAll(p => p == "/upnp/control/WANCommonIFC1").Count >= 3; }, 5000));
            WaitFor(() => false, 300);
            // Complete replies on the default URL must not raise the red overlay.
            Assert.Equal(0, Red(c));
        }
    }

    [Fact]
    public void ReplyMissingATagCountsAsAnError()
    {
        using (FakeRouter fake = new FakeRouter(Description, Link, Addon))
        {
            FritzBoxTrafficMonitorAppControl c = Show();
            c.SetFritzBoxIP("localhost");
            c.SetUpdateInterval(0.2);
            c.Start();
            // After five recorded requests, the control has had polls answered without
            // NewByteSendRate.
            Assert.True(WaitFor(() => { lock (fake.Paths) return fake.Paths.Count >= 5; }, 5000));
            WaitFor(() => false, 300);
            Assert.True(Red(c) > 10);
        }
    }
}
