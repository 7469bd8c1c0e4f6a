/*
 * Two small test helpers: an HttpMessageHandler whose replies come from a supplied function, and a
 * temporary folder that deletes itself.
 */
using System.Net;
using System.Text;

namespace DralaDor.Tests;

/// <summary>HttpMessageHandler answering from a function; records every request URL.</summary>
sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<string> Urls { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // The lock keeps the list consistent if requests arrive concurrently.
        lock (Urls) Urls.Add(req.RequestUri!.ToString());
        return Task.FromResult(answer(req));
    }

    public static HttpResponseMessage Json(string body, HttpStatusCode code = HttpStatusCode.OK)
        => new(code) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
}

/// <summary>A fresh temporary folder, removed on dispose.</summary>
sealed class TempDir : IDisposable
{
    /// <summary>
    /// Created when the object is constructed, under the system temp folder.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("dralador-").FullName;
    /// <summary>
    /// A failed delete is swallowed, so Dispose never throws.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}
