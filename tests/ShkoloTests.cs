/*
 * Drives the browser window on the local pages in tests/data. Each App.Then step is a check that
 * returns false until the window, page or picker it waits for is there, and then acts once. The
 * browser field holds the window that OpenAt finds, and later steps read its browser control and
 * address box through it. The main form's chip opens the window, and the assertions after it see
 * what the queued steps did.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GradeCalc.Tests
{
    // The browser window as OpenShkolo opens it, on pages of tests/data: by their file address,
    // typed before the browser has started, or from a server on 127.0.0.1. No test loads an
    // address outside this machine.
    public class ShkoloTests
    {
        /// <summary>
        /// The pages are looked up in a data folder next to the test assembly.
        /// </summary>
        static readonly string Data = Path.Combine(Path.GetDirectoryName(typeof(ShkoloTests).Assembly.Location), "data");
        /// <summary>
        /// Uri turns the path into a file address, which is the form the browser reports as its
        /// source.
        /// </summary>
        static string FileAddress(string name) { return new Uri(Path.Combine(Data, name)).AbsoluteUri; }

        /// <summary>
        /// Set by OpenAt once the window exists; the later steps and assertions depend on it.
        /// </summary>
        ShkoloForm browser;
        // The WebView2 stand-in is read by reflection: its assembly comes from GradeCalc.exe.
        Control Web { get { return App.Field<Control>(browser, "web"); } }
        TextBox Address { get { return App.Field<TextBox>(browser, "url"); } }

        /// <summary>Once the browser window is open, types the first address before the browser is up.</summary>
        void OpenAt(string address)
        {
            App.Then(() =>
            {
                browser = Application.OpenForms.OfType<ShkoloForm>().FirstOrDefault();
                if (browser == null) return false;
                Address.Text = address;
                return true;
            });
        }

        bool Shows(string address)
        {
            // A non-null CoreWebView2 means the browser has started. The box and the source must
            // both match, so the box is shown to follow where the page really is.
            return browser != null && App.Prop(Web, "CoreWebView2") != null
                && ((Uri)App.Prop(Web, "Source")).AbsoluteUri == address && Address.Text == address;
        }

        /// <summary>Once the picker of found subjects is open, acts on it.</summary>
        static void InPicker(Action<Form> act)
        {
            App.Then(() =>
            {
                var picker = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Намерени предмети");
                if (picker == null || !picker.Visible) return false;
                act(picker);
                return true;
            });
        }

        [Fact]
        public void Grades_of_a_page_are_saved_into_subjects_replacing_the_same_names()
        {
            // The listener answers exactly one request, since GetContext is called once, on a
            // random port from 8000 to 8999, serving grades.html as UTF-8.
            var server = new HttpListener();
            int port = 8000 + new Random().Next(1000);
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            ThreadPool.QueueUserWorkItem(delegate
            {
                var c = server.GetContext();
                byte[] page = File.ReadAllBytes(Path.Combine(Data, "grades.html"));
                c.Response.ContentType = "text/html; charset=utf-8";
                c.Response.OutputStream.Write(page, 0, page.Length);
                c.Response.Close();
            });
            string gradesPage = "http://127.0.0.1:" + port + "/grades.html";
            string info = null;

            // The first saved name has a leading space, and it is still matched to the page's
            // subject below.
            App.Save(" математика", "3 3", "Химия", "6");
            App.Run(new[] { "--tab=1" }, m =>
            {
                // "/./" is written out of the address that the page reports, which the box then shows.
                OpenAt(FileAddress("empty.html").Replace("/empty.html", "/./empty.html"));
                App.Then(() =>
                {
                    // The empty page is tried first; its no-grades message is what the next step
                    // waits for.
                    if (!Shows(FileAddress("empty.html"))) return false;
                    App.Click(App.Find<Chip>(browser, "Вземи оценките от тази страница"));
                    return true;
                });
                App.Then(() =>
                {
                    if (App.Messages.Count == 0) return false;
                    Address.Text = gradesPage;
                    // Return navigates to the typed address.
                    App.Key(Address, Keys.Return);
                    return true;
                });
                App.Then(() =>
                {
                    if (!Shows(gradesPage)) return false;
                    App.Click(App.Find<Chip>(browser, "Вземи оценките от тази страница"));
                    return true;
                });
                InPicker(picker =>
                {
                    // 6 grades in 2 subjects, averaging 31/6 = 5.17, match the figure the page
                    // shows.
                    info = App.All<Label>(picker).Single().Text;
                    App.Find<Button>(picker, "Запази всички в „Предмети“").PerformClick();
                });
                // Opens the browser window that the queued steps above wait for and act in.
                App.Click(App.Find<Chip>(m, "Вземи от Школо"));
                browser.Dispose();

                // The empty page's message is the only one; saving from the picker shows none.
                Assert.StartsWith("Няма оценки: Не намерих оценки на тази страница.", App.Messages.Single());
                Assert.Equal("Намерих 6 оценки в 2 предмета, среден 5.17.  Школо показва 5.17 ✔ съвпада.", info);
                Assert.False(browser.Visible);
                Assert.True(App.Field<GridPanel[]>(m, "pages")[1].Visible);
                // The matched subject keeps its saved name with the page's grades, the subject
                // missing from the page stays, and the new one is appended.
                Assert.Equal(new[] { " математика: 6 5 5", "Химия: 6", "Физика: 4 5 6" },
                    App.Field<System.Collections.Generic.List<SubjectRow>>(m, "rows").Select(r => r.Data.Name + ": " + r.Data.Grades));
            });
            server.Stop();
            // Reloading from disk shows all three subjects were written, not only shown.
            Store.Load();
            Assert.Equal(3, Store.Data.Subjects.Count);
        }

        [Fact]
        public void The_page_text_is_saved_and_a_subject_goes_to_the_calculator()
        {
            // The file is deleted first, so the checks below see this run's text.
            string pageTxt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GradeCalc", "page.txt");
            if (File.Exists(pageTxt)) File.Delete(pageTxt);
            App.Save();
            App.Run(new string[0], m =>
            {
                OpenAt(FileAddress("grades.html"));
                App.Then(() =>
                {
                    if (!Shows(FileAddress("grades.html"))) return false;
                    App.Click(App.Find<Chip>(browser, "Запази текста (за диагностика)"));
                    return true;
                });
                App.Then(() =>
                {
                    if (App.Messages.Count == 0) return false;
                    App.Click(App.Find<Chip>(browser, "Вземи оценките от тази страница"));
                    return true;
                });
                InPicker(picker =>
                {
                    // The second subject in the picker is the one whose grades 4 5 6 reach the
                    // calculator.
                    App.All<ListView>(picker).Single().Items[1].Selected = true;
                    App.Find<Button>(picker, "Избраният предмет → калкулатор").PerformClick();
                });
                App.Click(App.Find<Chip>(m, "Вземи оценките от Школо"));
                browser.Dispose();

                // The only message is the save path.
                Assert.StartsWith("Готово: Запазено локално в:\n" + pageTxt, App.Messages.Single());
                Assert.Contains("Физика", File.ReadAllText(pageTxt));
                Assert.Equal("4 5 6", JobTests.Box(m, "tbGrades").Text);
            });
        }

        [Fact]
        public void Forgetting_the_login_deletes_the_browser_profile_after_asking()
        {
            App.Save();
            string profile = Path.Combine(App.DataDir, "WebView2");
            // A profile folder with a cookie file, made before the start, is what the forget
            // button removes.
            Directory.CreateDirectory(Path.Combine(profile, "Default"));
            File.WriteAllText(Path.Combine(profile, "Default", "Cookies"), "login");
            App.Run(new[] { "--tab=3" }, m =>
            {
                var forget = App.Find<Chip>(m, "Забрави паролата и влизането в Школо");
                App.Answer = DialogResult.No;
                App.Click(forget);
                // With No the folder stays; with Yes the whole folder is deleted and a done
                // message is shown.
                Assert.True(Directory.Exists(profile));
                App.Answer = DialogResult.Yes;
                App.Click(forget);
                Assert.False(Directory.Exists(profile));
                Assert.Equal("Забравяне: Готово. Паролата и влизането са изтрити.", App.Messages.Last());
            });
        }
    }
}
