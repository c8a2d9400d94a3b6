/*
 * Swaps Libs.Http for a client whose handler answers from a dictionary keyed by absolute address.
 * Libs.Http is static and each test replaces it, so parallel runs are turned off for the whole
 * assembly.
 */
using System.Net;
using System.Text;
using ControlLibrary;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MessageRoll.Tests;

/// <summary>
/// Serves hand-made pages through Libs.Http; any other address answers 404.
/// </summary>
public sealed class Pages : HttpMessageHandler
{
    private readonly Dictionary<string, string> _pages;

    private Pages(Dictionary<string, string> pages) => _pages = pages;

    public static void Serve(Dictionary<string, string> pages) => Libs.Http = new HttpClient(new Pages(pages));

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // Keys must match the absolute URI exactly, query included; a miss gets an empty 404.
        var response = _pages.TryGetValue(request.RequestUri!.AbsoluteUri, out var page)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(page, Encoding.UTF8, "text/html") }
            : new HttpResponseMessage(HttpStatusCode.NotFound);
        return Task.FromResult(response);
    }
}
