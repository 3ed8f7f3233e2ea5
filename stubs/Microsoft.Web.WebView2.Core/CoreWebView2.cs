// Stand-in for Microsoft's WebView2 (Microsoft.Web.WebView2.Core), which exists only on Windows.
// It hands the work to Debian's Chromium (/usr/bin/chromium), run headless through PuppeteerSharp,
// and has only the members GradeCalc's ShkoloForm uses.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PuppeteerSharp;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal string UserDataFolder;

        // Like WebView2, nothing starts here; the browser starts in EnsureCoreWebView2Async.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2
    {
        private IBrowser browser;
        private IPage page;
        private Action navigated;
        private string failed;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        // Starts Chromium with the environment's folder as its profile; navigated is called
        // when a Navigate ends, well or not.
        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment env, Action navigated)
        {
            LaunchOptions o = new LaunchOptions();
            o.Headless = true;
            o.ExecutablePath = "/usr/bin/chromium";
            o.UserDataDir = env.UserDataFolder;
            o.Args = new[] { "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync" };
            CoreWebView2 c = new CoreWebView2();
            c.navigated = navigated;
            c.browser = await Puppeteer.LaunchAsync(o).ConfigureAwait(false);
            // A form shown with ShowDialog is never disposed, so Chromium is also closed when the
            // program ends.
            AppDomain.CurrentDomain.ProcessExit += delegate { c.Close(); };
            c.page = (await c.browser.PagesAsync().ConfigureAwait(false))[0];
            return c;
        }

        // Returns at once; the await resumes on the caller's (UI) thread, where navigated runs.
        public async void Navigate(string uri)
        {
            try { await page.GoToAsync(uri); failed = null; }
            catch (Exception) { failed = uri; }
            navigated();
        }

        // After a failed navigation WebView2 reports the address that failed, not Chromium's
        // chrome-error:// page (which is not even shown yet when the failure is reported).
        internal Uri Source
        {
            get { return new Uri(failed ?? page.Url); }
        }

        // The script's value as JSON text; "null" for undefined, for values JSON can't hold and
        // when the script throws, as in WebView2.
        internal async Task<string> ExecuteScriptAsync(string js)
        {
            IJSHandle v;
            try { v = await page.EvaluateExpressionHandleAsync(js).ConfigureAwait(false); }
            catch (EvaluationFailedException) { return "null"; }
            try
            {
                return await page.EvaluateFunctionAsync<string>(
                    "v => { try { var s = JSON.stringify(v); return s === undefined ? 'null' : s; } catch (e) { return 'null'; } }",
                    v).ConfigureAwait(false);
            }
            finally { await v.DisposeAsync().ConfigureAwait(false); }
        }

        // Closes Chromium, killing it if it has not gone within a few seconds; safe to call twice.
        internal void Close()
        {
            try { Task.Run(() => browser.CloseAsync()).Wait(5000); } catch (Exception) { }
            try { if (!browser.Process.HasExited) browser.Process.Kill(); } catch (Exception) { }
        }
    }
}
