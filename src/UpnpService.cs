using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GARDAFEN;

/// <summary>Проброс TCP-порта 45001 на роутере по UPnP (поиск SSDP, команды SOAP).</summary>
public sealed class UpnpService
{
    /// <summary>Итог проброса: успех, внешний адрес роутера и причина неудачи для пользователя.</summary>
    public sealed record Result(bool Ok, string? ExternalIp, string? Message);

    const int Port = 45001;
    // "ip:port" of the SSDP search; a test run points it at a fake router on loopback.
    const string SsdpSetting = "GARDAFEN_SSDP";
    const string SsdpDefault = "239.255.255.250:1900";
    static readonly TimeSpan SearchTime = TimeSpan.FromSeconds(3);
    static readonly TimeSpan SoapTimeout = TimeSpan.FromSeconds(5);

    readonly Action<string> _log;

    /// <summary>Создаёт службу UPnP с журналом действий ДСХД.</summary>
    public UpnpService(Action<string> log) => _log = log;

    /// <summary>Открывает внешний TCP-порт 45001 на роутере на порт 45001 этого узла. Не бросает исключений.</summary>
    public async Task<Result> MapPortAsync()
    {
        try
        {
            var location = await DiscoverAsync();
            if (location == null) return Fail("UPnP-роутер не найден");
            // The router is on the LAN, so a system proxy must not be used.
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = SoapTimeout };
            var wan = await FindWanServiceAsync(http, location);
            if (wan == null) return Fail("роутер не поддерживает проброс портов по UPnP");
            var (service, control) = wan.Value;
            string lanIp = LocalIpFacing(control);
            var (_, error) = await SoapAsync(http, control, service, "AddPortMapping",
                $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{Port}</NewExternalPort><NewProtocol>TCP</NewProtocol>" +
                $"<NewInternalPort>{Port}</NewInternalPort><NewInternalClient>{lanIp}</NewInternalClient><NewEnabled>1</NewEnabled>" +
                "<NewPortMappingDescription>ДСХД</NewPortMappingDescription><NewLeaseDuration>0</NewLeaseDuration>");
            if (error != null) return Fail("роутер отказал: " + error);
            var (reply, ipError) = await SoapAsync(http, control, service, "GetExternalIPAddress", "");
            string? externalIp = reply == null ? null : Tag(reply, "NewExternalIPAddress");
            if (ipError != null) _log($"UPnP: внешний адрес роутера не получен: {ipError}");
            _log($"UPnP: порт {Port} открыт на роутере → {lanIp}:{Port}, внешний адрес {externalIp ?? "неизвестен"}");
            return new Result(true, externalIp, null);
        }
        catch (Exception ex)
        {
            return Fail($"ошибка UPnP: {ex.GetType().Name}: {ex.Message}");
        }
    }

    Result Fail(string message)
    {
        _log($"UPnP: порт {Port} не открыт — {message}");
        return new Result(false, null, message);
    }

    /// <summary>Ищет роутер (InternetGatewayDevice) по SSDP и возвращает адрес его описания.</summary>
    static async Task<Uri?> DiscoverAsync()
    {
        string target = Environment.GetEnvironmentVariable(SsdpSetting) ?? SsdpDefault;
        int colon = target.LastIndexOf(':');
        var endPoint = new IPEndPoint(IPAddress.Parse(target.Substring(0, colon)), int.Parse(target.Substring(colon + 1)));
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        byte[] query = Encoding.ASCII.GetBytes($"M-SEARCH * HTTP/1.1\r\nHOST: {target}\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\n" +
            "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
        await udp.SendAsync(query, query.Length, endPoint);
        var deadline = Task.Delay(SearchTime);
        while (true)
        {
            // UdpClient.ReceiveAsync has no timeout; the receive left pending ends when udp is disposed.
            var receive = udp.ReceiveAsync();
            if (await Task.WhenAny(receive, deadline) == deadline) return null;
            var location = Regex.Match(Encoding.ASCII.GetString((await receive).Buffer), @"^LOCATION:\s*(\S+)",
                RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (location.Success) return new Uri(location.Groups[1].Value);
        }
    }

    /// <summary>Находит в описании роутера службу WANIPConnection или WANPPPConnection и её адрес управления.</summary>
    static async Task<(string Service, Uri Control)?> FindWanServiceAsync(HttpClient http, Uri location)
    {
        // Routers send charset="utf-8" with quotes, which ReadAsStringAsync of .NET Framework and Mono refuses.
        var xml = XDocument.Load(await http.GetStreamAsync(location));
        XNamespace ns = "urn:schemas-upnp-org:device-1-0";
        var service = xml.Descendants(ns + "service").FirstOrDefault(s =>
            (string?)s.Element(ns + "serviceType") is { } type && (type.Contains(":WANIPConnection:") || type.Contains(":WANPPPConnection:")));
        if (service == null) return null;
        // Relative control URLs resolve against URLBase (UPnP 1.0) or else the description's address.
        string? urlBase = (string?)xml.Root?.Element(ns + "URLBase");
        var baseUri = string.IsNullOrWhiteSpace(urlBase) ? location : new Uri(urlBase!.Trim());
        return (((string)service.Element(ns + "serviceType")!).Trim(), new Uri(baseUri, ((string)service.Element(ns + "controlURL")!).Trim()));
    }

    /// <summary>Вызывает действие службы роутера; при отказе возвращает код и описание ошибки UPnP.</summary>
    static async Task<(string? Reply, string? Error)> SoapAsync(HttpClient http, Uri control, string service, string action, string args)
    {
        string body = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
            "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" +
            $"<u:{action} xmlns:u=\"{service}\">{args}</u:{action}></s:Body></s:Envelope>";
        using var request = new HttpRequestMessage(HttpMethod.Post, control) { Content = new StringContent(body, Encoding.UTF8, "text/xml") };
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{service}#{action}\"");
        using var response = await http.SendAsync(request);
        string text = Encoding.UTF8.GetString(await response.Content.ReadAsByteArrayAsync());
        if (response.IsSuccessStatusCode) return (text, null);
        string? code = Tag(text, "errorCode");
        return (null, code != null ? $"{code} {Tag(text, "errorDescription")}" : $"HTTP {(int)response.StatusCode}");
    }

    // SOAP replies are read by element name, whatever namespace prefix the router uses.
    static string? Tag(string xml, string name)
    {
        var m = Regex.Match(xml, $@"<(?:\w+:)?{name}>\s*([^<]*?)\s*</");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Адрес этого узла в сети роутера: локальный адрес маршрута до него (пакеты не отправляются).</summary>
    static string LocalIpFacing(Uri control)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Connect(control.Host, control.Port);
        return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
    }
}
