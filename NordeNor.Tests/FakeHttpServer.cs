/*
 * Serves HTTP on a loopback port, so job tests can point the program's endpoint URLs at it. The
 * constructor finds a free port, binds an HttpListener to it, and starts a background loop that
 * handles one request at a time. Each request's full body goes to the handler, whose status and
 * body become the reply. RequestCount lets a test prove that no call was made, and Dispose ends
 * the loop by closing the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NordeNor.Tests;

/// <summary>
/// A local HTTP endpoint on 127.0.0.1 for the job tests: each request is answered with the
/// handler's status and JSON body.
/// </summary>
internal sealed class FakeHttpServer : IDisposable
{
    /// <summary>
    /// Receives every request for BaseUrl. It is closed in Dispose.
    /// </summary>
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Written from the background loop and read by tests, hence the Interlocked increment.
    /// </summary>
    private int _requestCount;

    /// <summary>
    /// The handler gets the request, for its URL and headers, and the body already read as text. It
    /// returns the status code and the JSON body to send.
    /// </summary>
    public FakeHttpServer(Func<HttpListenerRequest, string, (int Status, string Body)> handler)
    {
        // Port 0 makes the OS pick a free port. The probe only reads that number and then releases
        // it for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();

        // An HttpListener prefix must end with "/", which BaseUrl does.
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            // Once Dispose closes the listener, IsListening turns false and the loop stops taking
            // requests.
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Counted before the handler runs, so requests the handler rejects, such as with
                // 404 or 401, are counted too.
                Interlocked.Increment(ref _requestCount);
                using var reader = new StreamReader(context.Request.InputStream);
                // The body is read to the end before the handler is called, so handlers can
                // inspect the prompt or the arguments.
                var (status, body) = handler(context.Request, await reader.ReadToEndAsync());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                // Closing the response sends it, and then the next request is awaited.
                context.Response.Close();
            }
        });
    }

    public string BaseUrl { get; }

    public int RequestCount => _requestCount;

    public void Dispose() => _listener.Close();
}
