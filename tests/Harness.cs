using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FBTrafficMonitorLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the router stand-in (stubs/router) on localhost:49000 and keeps the request lines it prints.
/// Its maxima are 8 and 16 bit/s, i.e. 1 and 2 bytes/s, so that any traffic exceeds them.
/// </summary>
static class Router
{
    static Process m_pRouter;
    public static readonly List<string> Requests = new List<string>();

    public static void Start()
    {
        if (m_pRouter != null) return;
        string exe = Path.Combine(Path.GetDirectoryName(typeof(Router).Assembly.Location), "../../../../stubs/router/bin/Debug/net48/RouterStub.exe");
        m_pRouter = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" 8 16") { UseShellExecute = false, RedirectStandardOutput = true });
        m_pRouter.OutputDataReceived += (s, e) => { lock (Requests) Requests.Add(e.Data); };
        m_pRouter.BeginOutputReadLine();
        Harness.WaitFor(() => Count("listening") > 0, 10000);
        AppDomain.CurrentDomain.DomainUnload += (s, e) => Stop();
    }

    public static void Stop()
    {
        if (m_pRouter == null) return;
        m_pRouter.Kill();
        m_pRouter.WaitForExit();
        m_pRouter = null;
    }

    public static int Count(string strPart)
    {
        lock (Requests) return Requests.Count(r => r != null && r.Contains(strPart));
    }
}

/// <summary>
/// A misbehaving router on localhost:49000 in the test process: answers the description and each
/// SOAP action with the given text, and records the paths that reach it.
/// </summary>
class FakeRouter : IDisposable
{
    HttpListener m_listener = new HttpListener();
    public readonly List<string> Paths = new List<string>();

    public FakeRouter(string strDescription, string strLinkProperties, string strAddonInfos)
    {
        Router.Stop();
        m_listener.Prefixes.Add("http://localhost:49000/");
        m_listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    HttpListenerContext ctx = m_listener.GetContext();
                    lock (Paths) Paths.Add(ctx.Request.Url.AbsolutePath);
                    string strAction = ctx.Request.Headers["SOAPACTION"] ?? "";
                    byte[] data = Encoding.UTF8.GetBytes(strAction.EndsWith("GetCommonLinkProperties") ? strLinkProperties : strAction.EndsWith("GetAddonInfos") ? strAddonInfos : strDescription);
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                    ctx.Response.Close();
                }
            }
            catch
            {
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        m_listener.Close();
    }
}

/// <summary>Base of the test classes: after each test its controls are stopped, terminated and closed.</summary>
public class ControlTest : IDisposable
{
    public void Dispose()
    {
        foreach (FritzBoxTrafficMonitorAppControl c in Harness.Shown)
        {
            Form form = c.FindForm();
            if (!c.IsDisposed)
            {
                c.Stop();
                Harness.WaitFor(() => false, 500);
                c.Terminate();
            }
            if (form != null) form.Dispose();
        }
        Harness.Shown.Clear();
    }
}

static class Harness
{
    public static readonly List<FritzBoxTrafficMonitorAppControl> Shown = new List<FritzBoxTrafficMonitorAppControl>();
    public static readonly Color Up = Color.FromArgb(126, 228, 68), Down = Color.FromArgb(78, 154, 230);
    /// <summary>Graph halves and the label row of the control at its default 156x172 size.</summary>
    public static readonly Rectangle Upper = new Rectangle(8, 53, 139, 54), Lower = new Rectangle(8, 109, 139, 53), Labels = new Rectangle(0, 18, 156, 27);

    /// <summary>Pumps the message loop until the condition holds or the time is up.</summary>
    public static bool WaitFor(Func<bool> cond, int ms)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!cond())
        {
            if (sw.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>The control at its default size, shown in a form so that its Load handler runs.</summary>
    public static FritzBoxTrafficMonitorAppControl Show()
    {
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        Form form = new Form();
        FritzBoxTrafficMonitorAppControl c = new FritzBoxTrafficMonitorAppControl();
        form.Controls.Add(c);
        form.Show();
        c.Size = new Size(156, 172);
        Shown.Add(c);
        WaitFor(() => false, 100);
        return c;
    }

    /// <summary>Shows the control polling the stand-in and waits for the given number of samples.</summary>
    public static FritzBoxTrafficMonitorAppControl Started(int iSamples = 3, double dInterval = 0.2)
    {
        Router.Start();
        FritzBoxTrafficMonitorAppControl c = Show();
        c.SetFritzBoxIP("localhost");
        c.SetUpdateInterval(dInterval);
        int iFirst = Router.Count("GetAddonInfos");
        c.Start();
        Assert.True(WaitFor(() => Router.Count("GetAddonInfos") >= iFirst + iSamples, 20000));
        Samples(c, 1);
        return c;
    }

    /// <summary>Waits until the control has drawn iSamples more samples.</summary>
    public static void Samples(FritzBoxTrafficMonitorAppControl c, int iSamples)
    {
        int iFirst = Router.Count("GetAddonInfos");
        WaitFor(() => Router.Count("GetAddonInfos") >= iFirst + iSamples, 20000);
        WaitFor(() => false, 300);
    }

    public static Bitmap Shot(Control c)
    {
        Application.DoEvents();
        Bitmap b = new Bitmap(c.Width, c.Height);
        c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
        return b;
    }

    public static int Count(Bitmap b, Color col, Rectangle r)
    {
        int n = 0;
        for (int x = r.Left; x < r.Right; x++)
            for (int y = r.Top; y < r.Bottom; y++)
                if (b.GetPixel(x, y).ToArgb() == col.ToArgb()) n++;
        return n;
    }

    public static string ToolTipText(FritzBoxTrafficMonitorAppControl c)
    {
        Application.DoEvents();
        ToolTip tip = (ToolTip)typeof(FritzBoxTrafficMonitorAppControl).GetField("toolTip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
        return tip.GetToolTip(c);
    }
}
