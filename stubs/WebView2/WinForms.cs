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
                // While another window of the program is open (dialog, settings, message), Chromium's window steps aside.
                bool minimized = false;
                Func<bool> othersOpen = () => { foreach (Form open in Application.OpenForms) if (open != form && open.Visible) return true; return false; };
                form.Activated += async delegate { if (CoreWebView2 == null || IsDisposed || othersOpen()) return; FollowBounds(); await CoreWebView2.BringToFrontAsync(); };
                var watch = new System.Windows.Forms.Timer { Interval = 250 };
                watch.Tick += async delegate
                {
                    bool others = othersOpen();
                    if (CoreWebView2 == null || IsDisposed || others == minimized) return;
                    minimized = others;
                    if (minimized) await CoreWebView2.MinimizeAsync();
                    else { FollowBounds(); await CoreWebView2.BringToFrontAsync(); }
                };
                watch.Start();
                Disposed += delegate { watch.Dispose(); };
            }
        }

        private async void FollowBounds()
        {
            if (CoreWebView2 == null || IsDisposed || Width < 1 || Height < 1) return;
            try { await CoreWebView2.SetBoundsAsync(RectangleToScreen(ClientRectangle)); }
            catch (Exception error) { System.Diagnostics.Trace.WriteLine("WebView2 stand-in: window bounds: " + error.Message); }
        }

        /// <summary>
        /// Disposing this control closes the whole Chromium instance of its environment, killing
        /// the process if it has not exited after five seconds. WebView2 only releases the
        /// control's own view.
        /// </summary>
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
