/*
 * Stand-in for the home router (a device): answers on localhost:49000 what the control asks of its
 * UPnP WANCommonInterfaceConfig service. GET /igddesc.xml gives the device description, and a POST
 * to the control URL answers GetCommonLinkProperties with the two maximum rates (bit/s) from the
 * arguments, and GetAddonInfos with rates and totals computed from this machine's network
 * interface counters. Any other action gets HTTP 500. Each request is printed on one line.
 * Usage: mono RouterStub.exe [upstreamMaxBitRate] [downstreamMaxBitRate]
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

/// <summary>
/// The device description here has WANDevice as its root device, whereas the UPnP IGD standard
/// nests WANDevice inside an InternetGatewayDevice root device.
/// </summary>
class RouterStub
{
    const string ServiceType = "urn:schemas-upnp-org:service:WANCommonInterfaceConfig:1";
    const string ControlUrl = "/control/WANCommonInterfaceConfig";

    static long[] Counters()
    {
        long[] c = new long[4];
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            IPv4InterfaceStatistics s = ni.GetIPv4Statistics();
            c[0] += s.BytesSent; c[1] += s.BytesReceived;
            c[2] += s.UnicastPacketsSent + s.NonUnicastPacketsSent;
            c[3] += s.UnicastPacketsReceived + s.NonUnicastPacketsReceived;
        }
        return c;
    }

    static string Tags(params object[] nameValue)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < nameValue.Length; i += 2)
            sb.Append("<" + nameValue[i] + ">" + nameValue[i + 1] + "</" + nameValue[i] + ">\n");
        return sb.ToString();
    }

    static void Main(string[] args)
    {
        long upMax = args.Length > 0 ? long.Parse(args[0]) : 10000000;
        long downMax = args.Length > 1 ? long.Parse(args[1]) : 50000000;
        long[] start = Counters(), last = start;
        Stopwatch since = Stopwatch.StartNew();
        string dns = string.Join(",", NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().DnsAddresses).Select(a => a.ToString()).Concat(new[] { "", "" }).Take(2));

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:49000/");
        listener.Start();
        Console.WriteLine("listening on localhost:49000");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            try
            {
            string path = ctx.Request.Url.AbsolutePath;
            string action = (ctx.Request.Headers["SOAPACTION"] ?? "").Split('#').Last().Trim('"');
            Console.WriteLine(ctx.Request.HttpMethod + " " + path + " " + action);
            string body = null;
            if (ctx.Request.HttpMethod == "GET" && path == "/igddesc.xml")
                body = "<?xml version=\"1.0\"?>\n<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType><serviceList>\n"
                    + "<service><serviceType>" + ServiceType + "</serviceType><serviceId>urn:upnp-org:serviceId:WANCommonIFC1</serviceId><controlURL>" + ControlUrl + "</controlURL></service>\n"
                    + "</serviceList></device></root>";
            else if (ctx.Request.HttpMethod == "POST" && path == ControlUrl && action == "GetCommonLinkProperties")
                body = Tags("NewWANAccessType", "Ethernet", "NewLayer1UpstreamMaxBitRate", upMax, "NewLayer1DownstreamMaxBitRate", downMax, "NewPhysicalLinkStatus", "Up");
            else if (ctx.Request.HttpMethod == "POST" && path == ControlUrl && action == "GetAddonInfos")
            {
                long[] now = Counters();
                double sec = Math.Max(since.Elapsed.TotalSeconds, 0.001);
                since.Restart();
                body = Tags("NewByteSendRate", (long)((now[0] - last[0]) / sec), "NewByteReceiveRate", (long)((now[1] - last[1]) / sec),
                    "NewPacketSendRate", (long)((now[2] - last[2]) / sec), "NewPacketReceiveRate", (long)((now[3] - last[3]) / sec),
                    "NewTotalBytesSent", now[0] - start[0], "NewTotalBytesReceived", now[1] - start[1],
                    "NewAutoDisconnectTime", 0, "NewIdleDisconnectTime", 0,
                    "NewDNSServer1", dns.Split(',')[0], "NewDNSServer2", dns.Split(',')[1], "NewVoipDNSServer1", dns.Split(',')[0], "NewVoipDNSServer2", dns.Split(',')[1],
                    "NewUpnpControlEnabled", 1, "NewRoutedBridgedModeBoth", 1);
                last = now;
            }
            if (body != null && ctx.Request.HttpMethod == "POST")
                body = "<?xml version=\"1.0\"?>\n<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">\n<s:Body><u:" + action + "Response xmlns:u=\"" + ServiceType + "\">\n"
                    + body + "</u:" + action + "Response>\n</s:Body>\n</s:Envelope>";
            // An unknown action on the control URL gets status 500 with an empty body, whereas a
            // UPnP device answers a failed action with 500 and a SOAP Fault envelope carrying an
            // error code.
            ctx.Response.StatusCode = body != null ? 200 : ctx.Request.HttpMethod == "POST" && path == ControlUrl ? 500 : 404;
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            ctx.Response.ContentType = "text/xml; charset=\"utf-8\"";
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
