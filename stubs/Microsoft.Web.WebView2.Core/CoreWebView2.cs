// Stand-in for Microsoft's WebView2 (Microsoft.Web.WebView2.Core), which exists only on Windows.
// It hands the work to Debian's Chromium (/usr/bin/chromium), run headless through PuppeteerSharp,
// and has only the members GradeCalc's ShkoloForm uses.
using System;
using System.Collections.Generic;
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
        // One Chromium per profile folder, shared by the controls that use it, as WebView2 shares
        // its browser process: a second Chromium would find the profile locked. The last control
        // to close closes it.
        private static readonly Dictionary<string, Task<IBrowser>> running = new Dictionary<string, Task<IBrowser>>();
        private static readonly Dictionary<string, int> users = new Dictionary<string, int>();

        private string folder;
        private IBrowser browser;
        private IPage page;
        private Action navigated;
        private string failed;
        private bool closed;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        private static Task<IBrowser> Launch(string folder)
        {
            LaunchOptions o = new LaunchOptions();
            o.Headless = true;
            o.ExecutablePath = "/usr/bin/chromium";
            o.UserDataDir = folder;
            o.Args = new[] { "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync" };
            // Away from the UI thread, so that Close may wait for a launch still under way.
            return Task.Run(() => Puppeteer.LaunchAsync(o));
        }

        // Starts Chromium with the environment's folder as its profile, or joins the one that runs
        // there, in a tab of its own; navigated is called when a Navigate ends, well or not.
        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment env, Action navigated)
        {
            CoreWebView2 c = new CoreWebView2();
            c.navigated = navigated;
            c.folder = env.UserDataFolder;
            Task<IBrowser> start;
            bool launched;
            lock (running)
            {
                launched = !running.TryGetValue(c.folder, out start);
                if (launched) running[c.folder] = start = Launch(c.folder);
                users[c.folder] = (users.ContainsKey(c.folder) ? users[c.folder] : 0) + 1;
            }
            try
            {
                c.browser = await start.ConfigureAwait(false);
                // The tab Chromium opens with serves the control that launched it.
                c.page = launched ? (await c.browser.PagesAsync().ConfigureAwait(false))[0]
                                  : await c.browser.NewPageAsync().ConfigureAwait(false);
            }
            catch (Exception) { c.Close(); throw; }
            // A form shown with ShowDialog is never disposed, so Chromium is also closed when the
            // program ends.
            AppDomain.CurrentDomain.ProcessExit += delegate { c.Close(); };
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

        // Closes this control's tab, and Chromium with the last one, killing it if it has not gone
        // within a few seconds; safe to call twice.
        internal void Close()
        {
            Task<IBrowser> start;
            lock (running)
            {
                if (closed) return;
                closed = true;
                if (--users[folder] > 0)
                {
                    if (page != null) Task.Run(() => page.CloseAsync());
                    return;
                }
                start = running[folder];
                running.Remove(folder);
                users.Remove(folder);
            }
            IBrowser b;
            try { b = start.Result; } catch (Exception) { return; }
            try { Task.Run(() => b.CloseAsync()).Wait(5000); } catch (Exception) { }
            try { if (!b.Process.HasExited) b.Process.Kill(); } catch (Exception) { }
        }
    }
}
