/*
 * STAND-IN for the WebView2 WinForms control of the Microsoft.Web.WebView2 package, used where the
 * real WebView2 cannot run (Linux/Mono). It offers only the members the host calls. The control
 * itself shows nothing but the address: the page is served by CoreWebView2 on a loopback port and
 * opened in an ordinary browser (see CoreWebView2.cs).
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
    public CoreWebView2? CoreWebView2 { get; private set; }

    /// <summary>
    /// Starts the loopback server on the first call and completes at once. The calling thread's
    /// SynchronizationContext is where WebMessageReceived is raised, so call it on the UI thread.
    /// The environment argument is ignored.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is null)
        {
            CoreWebView2 = new CoreWebView2(SynchronizationContext.Current ?? new SynchronizationContext());
            Invalidate();
        }
        return Task.CompletedTask;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var text = CoreWebView2 is null ? "WebView2 stand-in" : "Интерфейс открыт в браузере: " + CoreWebView2.Address;
        TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Stop();
        base.Dispose(disposing);
    }
}
