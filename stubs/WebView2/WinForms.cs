// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the Edge runtime cannot run here).
// The control keeps Chromium's window (see Core.cs) over its own screen area; disposing it ends Chromium.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private CoreWebView2Environment environment;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null) return;
            this.environment = environment;
            SynchronizationContext ui = SynchronizationContext.Current;
            CoreWebView2 = await Task.Run(() => CoreWebView2.AttachAsync(environment, ui));
            FollowBounds();
            SizeChanged += delegate { FollowBounds(); };
            var form = TopLevelControl as Form;
            if (form != null)
            {
                form.Move += delegate { FollowBounds(); };
                form.Activated += async delegate { if (CoreWebView2 == null || IsDisposed) return; FollowBounds(); await CoreWebView2.BringToFrontAsync(); };
                form.Deactivate += delegate
                {
                    BeginInvoke((Action)(async () => { if (CoreWebView2 != null && !IsDisposed && Form.ActiveForm != null && Form.ActiveForm != form) await CoreWebView2.MinimizeAsync(); }));
                };
            }
        }

        private async void FollowBounds()
        {
            if (CoreWebView2 == null || IsDisposed || Width < 1 || Height < 1) return;
            try { await CoreWebView2.SetBoundsAsync(RectangleToScreen(ClientRectangle)); }
            catch (Exception error) { System.Diagnostics.Trace.WriteLine("WebView2 stand-in: window bounds: " + error.Message); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && environment != null)
            {
                var browser = environment.Browser;
                environment = null;
                try { Task.Run(() => browser.CloseAsync()).Wait(5000); } catch (AggregateException) { }
                try { if (browser.Process != null && !browser.Process.HasExited) browser.Process.Kill(); } catch (InvalidOperationException) { }
            }
            base.Dispose(disposing);
        }
    }
}
