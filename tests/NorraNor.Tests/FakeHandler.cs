using System.Net;
using System.Text;

namespace NorraNor.Tests;

/// <summary>
/// Stands in for the realm's origin: answers each request from a dictionary of absolute URLs (404
/// for any other) and records every request with its body.
/// </summary>
sealed class FakeHandler : HttpMessageHandler
{
    readonly Dictionary<string, (HttpStatusCode Status, byte[] Body)> answers = new();
    public readonly List<(HttpRequestMessage Request, string Body)> Sent = new();
    public HttpClient Client() => new(this, false);
    /// <summary>The body is text, or bytes for a download.</summary>
    public FakeHandler Add(string url, object body, HttpStatusCode status = HttpStatusCode.OK){answers[url]=(status,body as byte[] ?? Encoding.UTF8.GetBytes((string)body));return this;}
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Sent.Add((request, request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct)));
        var (status, body) = answers.TryGetValue(request.RequestUri!.AbsoluteUri, out var answer) ? answer : (HttpStatusCode.NotFound, Array.Empty<byte>());
        return new(status) { Content = new ByteArrayContent(body), RequestMessage = request };
    }
}
