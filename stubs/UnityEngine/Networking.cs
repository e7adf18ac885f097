// Part of the engine stand-in (stands in for Unity's UnityWebRequest): real HTTP over HttpClient;
// the request finishes on the main thread, in the frame loop.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Networking;

public class DownloadHandler
{
    public byte[] data { get; internal set; }
    public string text => data == null ? null : Encoding.UTF8.GetString(data);
}

public sealed class UnityWebRequestAsyncOperation : AsyncOperation
{
    public UnityWebRequest webRequest { get; internal set; }
}

public sealed class UnityWebRequest : IDisposable
{
    public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

    static readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    byte[] body;
    string contentType;
    CancellationTokenSource cancel;

    readonly string url, method;
    public int timeout { get; set; }
    public Result result { get; private set; } = Result.InProgress;
    public string error { get; private set; }
    public long responseCode { get; private set; }
    public DownloadHandler downloadHandler { get; set; } = new();

    public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

    public static UnityWebRequest Get(string uri) => new(uri, "GET");

    public static UnityWebRequest Post(string uri, string postData, string contentType) =>
        new(uri, "POST") { body = Encoding.UTF8.GetBytes(postData ?? ""), contentType = contentType };

    /// <summary>
    /// Calling this a second time sends the request again in this stub, where Unity throws
    /// InvalidOperationException.
    /// </summary>
    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        var operation = new UnityWebRequestAsyncOperation { webRequest = this };
        cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
        _ = Send(operation, cancel.Token);
        return operation;
    }

    async Task Send(UnityWebRequestAsyncOperation operation, CancellationToken token)
    {
        Result outcome;
        string message = null;
        long code = 0;
        byte[] data = Array.Empty<byte>();
        try
        {
            using var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (body != null)
            {
                request.Content = new ByteArrayContent(body);
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            }
            using HttpResponseMessage response = await http.SendAsync(request, token).ConfigureAwait(false);
            data = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
            code = (long)response.StatusCode;
            outcome = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            if (outcome == Result.ProtocolError) message = $"HTTP/1.1 {code} {response.ReasonPhrase}";
        }
        catch (OperationCanceledException)
        {
            outcome = Result.ConnectionError;
            message = "Request timeout";
        }
        catch (Exception e)
        {
            outcome = Result.ConnectionError;
            message = e.InnerException is SocketException { SocketErrorCode: SocketError.HostNotFound }
                ? "Cannot resolve destination host" : "Cannot connect to destination host";
        }
        Player.mainThread.Post(_ =>
        {
            result = outcome;
            error = message;
            responseCode = code;
            downloadHandler.data = data;
            operation.Complete();
        }, null);
    }

    public void Dispose() => cancel?.Cancel();
}
