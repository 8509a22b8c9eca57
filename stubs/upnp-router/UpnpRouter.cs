// Stand-in for the home router's UPnP Internet Gateway Device that UpnpService talks to: SSDP search answer,
// device description and the WANIPConnection actions AddPortMapping and GetExternalIPAddress.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace GARDAFEN.Stubs;

/// <summary>Роутер с UPnP: отвечает на M-SEARCH на UDP ip:port, описание и SOAP — по HTTP на TCP ip:port.</summary>
public sealed class UpnpRouter : IDisposable
{
    const string Igd = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";
    const string Wan = "urn:schemas-upnp-org:service:WANIPConnection:1";

    readonly UdpClient _udp;
    readonly HttpListener _http = new();
    readonly string _location, _externalIp;
    // "TCP 45001" → "192.168.1.10:45001"
    readonly Dictionary<string, string> _mappings = new();

    /// <summary>Запускает роутер; внешний адрес — заданный или его собственный.</summary>
    public UpnpRouter(IPEndPoint endPoint, string? externalIp = null)
    {
        _externalIp = externalIp ?? endPoint.Address.ToString();
        _location = $"http://{endPoint}/desc.xml";
        _http.Prefixes.Add($"http://{endPoint}/");
        _http.Start();
        _udp = new UdpClient(endPoint);
        _ = AnswerSearchesAsync();
        _ = ServeAsync();
    }

    /// <summary>mono UpnpRouter.exe ip:port [внешний IP]</summary>
    static void Main(string[] args)
    {
        int colon = args[0].LastIndexOf(':');
        using var router = new UpnpRouter(new IPEndPoint(IPAddress.Parse(args[0].Substring(0, colon)),
            int.Parse(args[0].Substring(colon + 1))), args.Length > 1 ? args[1] : null);
        Console.WriteLine($"UPnP-роутер: {router._location}, внешний адрес {router._externalIp}");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose()
    {
        _udp.Close();
        _http.Close();
    }

    async Task AnswerSearchesAsync()
    {
        while (true)
        {
            var datagram = await _udp.ReceiveAsync();
            string text = Encoding.ASCII.GetString(datagram.Buffer);
            string st = Regex.Match(text, @"^ST:\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline).Groups[1].Value;
            // Only a search whose ST is exactly the InternetGatewayDevice type gets a reply. A
            // real UPnP device also answers ssdp:all, upnp:rootdevice and searches for its
            // services, and it announces itself with NOTIFY, which this stub never sends.
            if (!text.StartsWith("M-SEARCH ") || st != Igd) continue;
            Console.WriteLine($"M-SEARCH от {datagram.RemoteEndPoint}, ST {st}");
            byte[] reply = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nEXT:\r\nLOCATION: {_location}\r\n" +
                $"SERVER: Linux UPnP/1.0 upnp-router-stub\r\nST: {st}\r\nUSN: uuid:00000000-0000-0000-0000-000000000001::{st}\r\n\r\n");
            await _udp.SendAsync(reply, reply.Length, datagram.RemoteEndPoint);
        }
    }

    async Task ServeAsync()
    {
        while (true)
        {
            var context = await _http.GetContextAsync();
            var request = context.Request;
            // /WANIPCn.xml, given as the SCPDURL in the description, gets 404 here, while a real
            // device serves its service description at that path.
            var (status, body) = (request.HttpMethod, request.Url.AbsolutePath) switch
            {
                ("GET", "/desc.xml") => (200, Description),
                ("POST", "/ctl/IPConn") => Soap(XDocument.Load(request.InputStream)),
                _ => (404, "")
            };
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=\"utf-8\"";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    (int, string) Soap(XDocument request)
    {
        var action = request.Root!.Elements().First(e => e.Name.LocalName == "Body").Elements().First();
        // The arguments are unqualified elements inside the action element.
        string Arg(string name) => ((string?)action.Element(name) ?? "").Trim();
        Console.WriteLine($"SOAP {action.Name.LocalName} {string.Join(" ", action.Elements().Select(e => $"{e.Name.LocalName}={e.Value}"))}");
        switch (action.Name.LocalName)
        {
            case "AddPortMapping":
                // The mapping is only recorded: no traffic is forwarded, and the lease duration,
                // remote host and enabled flag are ignored, unlike on a real gateway.
                string key = $"{Arg("NewProtocol")} {Arg("NewExternalPort")}", target = $"{Arg("NewInternalClient")}:{Arg("NewInternalPort")}";
                lock (_mappings)
                {
                    // The same client may renew its own mapping; a port held for another one is refused.
                    if (_mappings.TryGetValue(key, out var held) && held != target) return Fault(718, "ConflictInMappingEntry");
                    _mappings[key] = target;
                }
                return Reply("AddPortMapping", "");
            case "GetExternalIPAddress":
                // Returns the address fixed at construction, not a live WAN address as a real
                // gateway would.
                return Reply("GetExternalIPAddress", $"<NewExternalIPAddress>{_externalIp}</NewExternalIPAddress>");
            default:
                return Fault(401, "Invalid Action");
        }
    }

    static (int, string) Reply(string action, string values) => (200, Envelope(
        $"<u:{action}Response xmlns:u=\"{Wan}\">{values}</u:{action}Response>"));

    static (int, string) Fault(int code, string description) => (500, Envelope(
        "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>" +
        $"<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>{code}</errorCode><errorDescription>{description}</errorDescription>" +
        "</UPnPError></detail></s:Fault>"));

    static string Envelope(string body) => "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
        $"s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>{body}</s:Body></s:Envelope>";

    const string Description = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\">" +
        "<specVersion><major>1</major><minor>0</minor></specVersion><device><deviceType>" + Igd + "</deviceType>" +
        "<friendlyName>UPnP router stand-in</friendlyName><deviceList><device><deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType>" +
        "<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType><serviceList><service>" +
        "<serviceType>" + Wan + "</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>" +
        "<SCPDURL>/WANIPCn.xml</SCPDURL><controlURL>/ctl/IPConn</controlURL><eventSubURL>/evt/IPConn</eventSubURL>" +
        "</service></serviceList></device></deviceList></device></deviceList></device></root>";
}
