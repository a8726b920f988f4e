/*
 * STAND-IN for the Microsoft.Web.WebView2.Core types the host uses, where the real WebView2 cannot
 * run (Linux/Mono). CoreWebView2 serves the page given to NavigateToString on
 * http://127.0.0.1:PORT/ (a free loopback port), prints that address on stdout and, when the
 * WEBVIEW2_BROWSER environment variable names a program (optionally followed by space-separated
 * arguments), starts it with the address as last argument. A small script injected first in
 * <head> defines window.chrome.webview: postMessage POSTs JSON to /message, which raises
 * WebMessageReceived on the captured SynchronizationContext; PostWebMessageAsJson queues messages
 * that the page fetches by long-polling GET /poll (a JSON array).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

    public string WebMessageAsJson { get; }
}

public class CoreWebView2Environment
{
    internal CoreWebView2Environment() { }

    /// <summary>Always reports the stand-in's own version; no runtime is looked for.</summary>
    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null) => "1.0.0-standin";
}

public class CoreWebView2
{
    private const string Bridge = """
        <script>(function () {
          var listeners = [], sending = Promise.resolve();
          window.chrome = window.chrome || {};
          window.chrome.webview = {
            postMessage: function (message) {
              var body = JSON.stringify(message);
              sending = sending.then(function () {
                return fetch('/message', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: body });
              }).catch(function (error) { console.error('webview postMessage', error); });
            },
            addEventListener: function (type, fn) { if (type === 'message' && listeners.indexOf(fn) < 0) listeners.push(fn); },
            removeEventListener: function (type, fn) { var i = listeners.indexOf(fn); if (type === 'message' && i >= 0) listeners.splice(i, 1); }
          };
          function poll() {
            fetch('/poll?page=PAGE', { cache: 'no-store' })
              .then(function (r) {
                if (r.status === 205) { location.reload(); return new Promise(function () { }); }
                if (!r.ok) throw new Error('poll ' + r.status);
                return r.json();
              })
              .then(function (messages) {
                messages.forEach(function (data) {
                  listeners.slice().forEach(function (fn) { try { fn({ data: data }); } catch (e) { console.error(e); } });
                });
                poll();
              }, function () { setTimeout(poll, 1000); });
          }
          poll();
        })();</script>
        """;

    private readonly SynchronizationContext uiContext;
    private readonly HttpListener listener = new();
    private readonly object gate = new();
    private readonly List<string> pending = new();
    private TaskCompletionSource<bool> arrived = NewSignal();
    private readonly TaskCompletionSource<bool> navigated = NewSignal();
    private string page = "<!doctype html><html><head></head><body></body></html>";
    private int pageNumber;
    private Process? browser;
    private volatile bool stopped;

    internal CoreWebView2(SynchronizationContext uiContext)
    {
        this.uiContext = uiContext;
        // A free port is taken from the system, then handed to HttpListener; a rare race with
        // another program is retried.
        for (var attempt = 0; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Clear();
            listener.Prefixes.Add(Address);
            try { listener.Start(); break; }
            catch (HttpListenerException) when (attempt < 5) { }
        }
        _ = Task.Run(Serve);
        Console.WriteLine("WebView2 stand-in: " + Address);
        Console.Out.Flush();
        var command = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER");
        if (!string.IsNullOrWhiteSpace(command))
        {
            var parts = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                browser = Process.Start(new ProcessStartInfo(parts[0], string.Join(" ", parts, 1, parts.Length - 1) + " " + Address)
                { UseShellExecute = false });
            }
            catch (Exception ex) { Console.Error.WriteLine("WebView2 stand-in: cannot start " + parts[0] + ": " + ex.Message); }
        }
    }

    /// <summary>The loopback address the page is served on, ending in a slash.</summary>
    internal string Address { get; }

    /// <summary>Raised on the UI thread for each postMessage of the page.</summary>
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    /// <summary>Queues a message for the page; safe from any thread. The text must be valid JSON.</summary>
    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        if (webMessageAsJson is null) throw new ArgumentNullException(nameof(webMessageAsJson));
        lock (gate)
        {
            pending.Add(webMessageAsJson);
            arrived.TrySetResult(true);
        }
    }

    /// <summary>
    /// Replaces the served page; messages still queued for the previous page are dropped, and an
    /// open browser tab reloads (its next poll is answered 205).
    /// </summary>
    public void NavigateToString(string htmlContent)
    {
        var head = Regex.Match(htmlContent, @"<head\b[^>]*>", RegexOptions.IgnoreCase);
        var doctype = Regex.Match(htmlContent, @"\A\s*<!doctype[^>]*>", RegexOptions.IgnoreCase);
        var at = head.Success ? head.Index + head.Length : doctype.Success ? doctype.Length : 0;
        lock (gate)
        {
            pageNumber++;
            page = htmlContent.Insert(at, Bridge.Replace("PAGE", pageNumber.ToString()));
            pending.Clear();
            arrived.TrySetResult(true);
        }
        navigated.TrySetResult(true);
    }

    internal void Stop()
    {
        if (stopped) return;
        stopped = true;
        try { listener.Close(); } catch { }
        lock (gate) arrived.TrySetResult(true);
        try { if (browser is { HasExited: false }) browser.Kill(); } catch { }
    }

    private static TaskCompletionSource<bool> NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private async Task Serve()
    {
        while (!stopped)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch when (stopped) { return; }
            catch (Exception ex) { Console.Error.WriteLine("WebView2 stand-in: " + ex.Message); continue; }
            // Requests are handled side by side, since a poll may wait for many seconds.
            _ = Task.Run(async () =>
            {
                try { await Handle(context); }
                catch (Exception ex) when (!stopped) { Console.Error.WriteLine("WebView2 stand-in: " + ex.Message); }
                finally { try { context.Response.Close(); } catch { } }
            });
        }
    }

    private async Task Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        response.Headers["Cache-Control"] = "no-store";
        // Only this origin may talk to the page's endpoints: other web pages and rebound host
        // names are refused.
        var origin = request.Headers["Origin"];
        var site = request.Headers["Sec-Fetch-Site"];
        if (request.Url.Authority != new Uri(Address).Authority || origin is not null && origin + "/" != Address
            || site is not (null or "same-origin" or "none"))
        {
            response.StatusCode = 403;
            return;
        }
        switch (request.HttpMethod, request.Url.AbsolutePath)
        {
            case ("GET", "/"):
                // A browser started by EnsureCoreWebView2Async may ask before the host navigates.
                await Task.WhenAny(navigated.Task, Task.Delay(TimeSpan.FromSeconds(10)));
                string html;
                lock (gate) html = page;
                await Write(response, "text/html; charset=utf-8", html);
                break;
            case ("POST", "/message"):
                string json;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) json = await reader.ReadToEndAsync();
                uiContext.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)), null);
                response.StatusCode = 204;
                break;
            case ("GET", "/poll"):
                await Poll(request.QueryString["page"], response);
                break;
            default:
                response.StatusCode = 404;
                break;
        }
    }

    /// <summary>
    /// Answers with every queued message, waiting up to 25 s for one to arrive. A poll from a page
    /// older than the current one gets 205 (reload). Messages whose answer could not be written are
    /// put back at the front of the queue.
    /// </summary>
    private async Task Poll(string? pageText, HttpListenerResponse response)
    {
        Task wait;
        lock (gate) wait = arrived.Task;
        if (!wait.IsCompleted) await Task.WhenAny(wait, Task.Delay(TimeSpan.FromSeconds(25)));
        string[] messages;
        lock (gate)
        {
            if (pageText != pageNumber.ToString())
            {
                response.StatusCode = 205;
                return;
            }
            messages = pending.ToArray();
            pending.Clear();
            if (arrived.Task.IsCompleted && !stopped) arrived = NewSignal();
        }
        try { await Write(response, "application/json; charset=utf-8", "[" + string.Join(",", messages) + "]"); }
        catch
        {
            lock (gate)
            {
                pending.InsertRange(0, messages);
                if (pending.Count > 0) arrived.TrySetResult(true);
            }
            throw;
        }
    }

    private static async Task Write(HttpListenerResponse response, string contentType, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }
}
