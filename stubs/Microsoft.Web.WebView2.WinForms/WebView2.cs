// Stand-in for Microsoft's WebView2 WinForms control, which exists only on Windows. It hands the
// work to Debian's Chromium, run headless through PuppeteerSharp (see Microsoft.Web.WebView2.Core),
// and has only the members GradeCalc's ShkoloForm uses. The page is not drawn in the control.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        // Null until EnsureCoreWebView2Async has finished.
        public CoreWebView2 CoreWebView2 { get; private set; }

        // Raised on the UI thread when a navigation ends, also when the page failed to load.
        public event EventHandler NavigationCompleted;

        public Uri Source
        {
            get { return CoreWebView2.Source; }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment env)
        {
            CoreWebView2 = await CoreWebView2.StartAsync(env, delegate
            {
                EventHandler h = NavigationCompleted;
                if (h != null) h(this, EventArgs.Empty);
            });
        }

        public Task<string> ExecuteScriptAsync(string js)
        {
            return CoreWebView2.ExecuteScriptAsync(js);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
