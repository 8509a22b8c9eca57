// Stand-in for System.Net.Http.SocketsHttpHandler (.NET Core 2.1+), which net48 lacks; the callers set only AllowAutoRedirect.
namespace System.Net.Http;

/// <summary>Обработчик HttpClient; в net48 — HttpClientHandler.</summary>
internal sealed class SocketsHttpHandler : HttpClientHandler;
