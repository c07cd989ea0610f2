/*
 * Example host: one form holding the traffic monitor control.
 * Usage: mono Example.exe <router host name> [update interval in seconds]
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using FBTrafficMonitorLib;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Form form = new Form { Text = "Traffic Monitor", ClientSize = new Size(320, 300) };
        FritzBoxTrafficMonitorAppControl monitor = new FritzBoxTrafficMonitorAppControl { Dock = DockStyle.Fill };
        form.Controls.Add(monitor);
        form.Shown += (s, e) =>
        {
            monitor.SetFritzBoxIP(args[0]);
            monitor.SetUpdateInterval(args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 5);
            monitor.SetDeskbandDataEnabeld(true);
            monitor.Start();
        };
        form.FormClosing += (s, e) => monitor.Terminate();
        Application.Run(form);
    }
}
