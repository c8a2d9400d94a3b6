/*
 * WebView2 helpers. One turns a navigation into a task that ends with the NavigationCompleted
 * event, and the other reads the page's HTML through a script. s_ProcessId holds the process id
 * that App.CacheDelete waits on before it removes the cache folders.
 */
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MessageRoll;
public static class WebView2Extensions
{
    public static int s_ProcessId = 0;

    public static Task NavigateWithCompletionAsync(this WebView2 webView, string url)
    {
        var tcs = new TaskCompletionSource<bool>();
        // The handler is attached before Navigate so that a fast completion is not missed.
        webView.NavigationCompleted += OnNavigationCompleted;
        try
        {
            webView.CoreWebView2.Navigate(url);
        }
        catch
        {
            // No navigation started, so no completion will come for this handler.
            webView.NavigationCompleted -= OnNavigationCompleted;
            throw;
        }
        return tcs.Task;
        
        void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The handler detaches on the first completion, so each call handles exactly one
            // completion event.
            webView.NavigationCompleted -= OnNavigationCompleted;
            if (e.IsSuccess)
            {
                tcs.TrySetResult(true);
            }
            else
            {
                tcs.TrySetException(new InvalidOperationException($"Navigation failed: {e.WebErrorStatus}"));
            }
        }
    }

    public static async Task<string> GetDocumentHtmlAsync(this WebView2 webView)
    {
        if (webView.CoreWebView2 == null)
        { throw new InvalidOperationException("CoreWebView2 is not initialized."); }

        string script = "document.documentElement.outerHTML;";
        string jsonResult = await webView.CoreWebView2.ExecuteScriptAsync(script);

        // ExecuteScriptAsync returns its result as JSON, so the HTML arrives quoted and escaped
        // and is decoded here.
        return JsonSerializer.Deserialize<string>(jsonResult)!;
    }
}
