/*
 * Hosts an embedded WebView2 browser in which the user signs in to the school site on their own,
 * then pulls grades from whatever page is open and hands them to the main form. The constructor
 * builds an address bar, an import button and a save-text button, and starts the browser only on
 * Load. Navigation and scripts need InitBrowser to have finished first. DoImport runs the
 * extraction script and parses its tab-separated lines into Subject objects plus an optional
 * official average. ShowPicker then lets the user send all subjects, one subject or all grades to
 * MainForm, and closes both windows afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GradeCalc
{
    // Вграден браузър (Microsoft WebView2): потребителят се вписва в Школо САМ.
    // Приложението не вижда паролата. След като е влязъл, отваря страницата с оценките.
    internal class ShkoloForm : Form
    {
        /// <summary>
        /// Owner form that receives the result: the picker calls ImportSubjects or ApplyGrades on
        /// it.
        /// </summary>
        private MainForm main;
        private WebView2 web;
        /// <summary>
        /// Address box that seeds the first navigation and is overwritten with the current page
        /// address after every completed navigation.
        /// </summary>
        private TextBox url;

        public ShkoloForm(MainForm m)
        {
            main = m;
            Text = "Школо – влез и отвори страницата с оценките";
            Font = Theme.Ui(10f, FontStyle.Regular);
            Size = new Size(Theme.S(1100), Theme.S(780));
            StartPosition = FormStartPosition.CenterParent;
            // A failure to copy the owner's icon is ignored so it cannot stop the window from
            // opening.
            try { Icon = main.Icon; } catch { }

            web = new WebView2();
            web.Dock = DockStyle.Fill;
            Controls.Add(web);

            TableLayoutPanel bar = new TableLayoutPanel();
            bar.Dock = DockStyle.Top; bar.AutoSize = true; bar.ColumnCount = 3;
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.Padding = new Padding(Theme.S(8)); bar.BackColor = Theme.Bg;

            url = new TextBox(); url.Text = "https://app.shkolo.bg";
            url.Dock = DockStyle.Fill; url.Margin = new Padding(0, Theme.S(4), Theme.S(8), 0);
            url.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter does nothing until InitBrowser has created the core browser, because
                // CoreWebView2 is null before then.
                if (e.KeyCode == Keys.Return && web.CoreWebView2 != null)
                {
                    // Suppressing the key press keeps Enter from reaching the single-line box as a
                    // character.
                    e.SuppressKeyPress = true;
                    string u = url.Text.Trim();
                    if (!u.StartsWith("http")) u = "https://" + u;
                    web.CoreWebView2.Navigate(u);
                }
            };
            bar.Controls.Add(url);

            // These click handlers are async; DoImport and SavePage catch their own exceptions, so
            // none escape the event.
            Chip import = new Chip(); import.Primary = true;
            import.Text = "Вземи оценките от тази страница";
            import.Margin = new Padding(0, 0, Theme.S(8), 0); import.BackColor = Theme.Bg;
            import.Click += async delegate { await DoImport(); };
            bar.Controls.Add(import);

            Chip save = new Chip(); save.Text = "Запази текста (за диагностика)";
            save.Margin = new Padding(0); save.BackColor = Theme.Bg;
            save.Click += async delegate { await SavePage(); };
            bar.Controls.Add(save);

            // Added after the Fill-docked browser so the layout engine docks this bar first and
            // the browser takes only the space below it.
            Controls.Add(bar);

            // The browser starts on Load rather than in the constructor; until that completes,
            // CoreWebView2 stays null.
            Load += async delegate { await InitBrowser(); };
        }

        // Потребителският профил на браузъра е в LocalAppData\GradeCalc\WebView2;
        // при грешка казва точно какво.
        private async System.Threading.Tasks.Task InitBrowser()
        {
            // A fixed user-data folder keeps cookies and the sign-in between runs of the app.
            string userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GradeCalc", "WebView2");
            try
            {
                // A null browser folder makes WebView2 use the installed runtime; missing-runtime
                // and profile errors land in the catch below.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData);
                await web.EnsureCoreWebView2Async(env);
                // Lets the browser itself offer to save the password and fill forms in its own
                // profile.
                web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = true;
                web.CoreWebView2.Settings.IsGeneralAutofillEnabled = true;
                // Subscribed before the first Navigate so the initial page load is handled too;
                // errors inside are swallowed so a failing script does not disturb browsing.
                web.NavigationCompleted += async delegate
                {
                    try
                    {
                        url.Text = web.Source.AbsoluteUri;
                        // Runs on every completed page, but RememberJs acts only when a password
                        // field exists, ticking any unchecked checkbox whose label text matches
                        // the remember-me word.
                        await web.ExecuteScriptAsync(RememberJs);
                    }
                    catch { }
                };
                web.CoreWebView2.Navigate(url.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не мога да стартирам вградения браузър:\n" + ex.Message,
                    "Грешка");
            }
        }

        // ExecuteScriptAsync връща резултата като JSON; тук той се превръща в обикновен низ.
        private async System.Threading.Tasks.Task<string> GetScriptString(string js)
        {
            // The script result arrives JSON-encoded, e.g. page text Hi comes back as "\"Hi\""; a
            // null or undefined result comes back as the literal null and maps to an empty string.
            string raw = await web.ExecuteScriptAsync(js);
            if (raw == null || raw == "null") return "";
            string v = new JavaScriptSerializer().Deserialize<string>(raw);
            return v ?? "";
        }

        // Диагностика: запазва текста на страницата локално, за да може човек да го прочете
        // – не се изпраща никъде.
        private async System.Threading.Tasks.Task SavePage()
        {
            try
            {
                string text = await GetScriptString("document.body.innerText");
                // Personal is the user's Documents folder; page.txt there is overwritten on each
                // save.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GradeCalc");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "page.txt");
                File.WriteAllText(file, text, Encoding.UTF8);
                MessageBox.Show(this, "Запазено локално в:\n" + file +
                    "\n\nТой съдържа текста на страницата (възможно е и лични данни) и не се изпраща никъде.",
                    "Готово");
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Грешка"); }
        }

        private async System.Threading.Tasks.Task DoImport()
        {
            try
            {
                // ExtractJs returns newline-separated lines of the form name TAB space-separated
                // grades, plus at most one "@avg" TAB average line; e.g. "Math\t5 6 4\n@avg\t5.00"
                // yields one subject with three grades and an official average of "5.00".
                string data = await GetScriptString(ExtractJs);
                var list = new List<Subject>();
                string official = "";
                // An empty script result gives no lines, so the list stays empty and the no-grades
                // message is shown.
                string[] lines = data.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string a in lines)
                {
                    string[] p = a.Split('\t');
                    // Lines without a tab cannot be split into a name and grades and are skipped.
                    if (p.Length < 2) continue;
                    if (p[0] == "@avg") { official = p[1].Trim(); continue; }
                    Subject s = new Subject();
                    s.Name = p[0];
                    // Splitting on single spaces can leave empty tokens; they fail TryParse and
                    // are dropped.
                    string[] toks = p[1].Split(' ');
                    foreach (string t in toks)
                    {
                        double g;
                        // A comma becomes a dot before invariant parsing, and only values from 2
                        // to 6 inclusive are kept, e.g. "5,5" becomes 5.5 while "1" or non-numeric
                        // text is dropped.
                        if (double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture,
                            out g) && g >= 2 && g <= 6) s.Grades.Add(g);
                    }
                    // A subject with no valid grade is left out; repeated names stay separate
                    // Subject entries.
                    if (s.Grades.Count > 0) list.Add(s);
                }
                if (list.Count == 0)
                {
                    MessageBox.Show(this,
                        "Не намерих оценки на тази страница.\nОтвори страницата с оценките (не началната) и опитай пак.\nАко пак не стане, натисни „Запази текста“ и ми го покажи.",
                        "Няма оценки");
                    return;
                }
                ShowPicker(list, official);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Грешка"); }
        }

        // Показва намерените предмети и текущия среден.
        private void ShowPicker(List<Subject> list, string official)
        {
            Form f = new Form();
            f.Text = "Намерени предмети";
            f.Font = this.Font;
            f.StartPosition = FormStartPosition.CenterParent;
            f.Size = new Size(Theme.S(700), Theme.S(560));
            f.MinimumSize = new Size(Theme.S(480), Theme.S(360));

            // The overall mean is weighted by grade count, not averaged over subjects: grades 6,6
            // in one subject and 4 in another give 16/3 = 5.33, not (6+4)/2 = 5.
            int cnt = 0; double tot = 0;
            foreach (Subject s in list) { cnt += s.Grades.Count; foreach (double g in s.Grades) tot += g; }
            double ourAvg = cnt == 0 ? 0 : tot / cnt;
            string info = "Намерих " + cnt + " оценки в " + list.Count + " предмета, среден " +
                ourAvg.ToString("0.00", CultureInfo.InvariantCulture) + ".";
            if (official.Length > 0)
            {
                // The tolerance below 0.006 lets a two-decimal site value such as 5.33 match
                // 5.3333; an unparsable official value counts as a mismatch.
                double o; bool same = double.TryParse(official, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out o) && Math.Abs(o - ourAvg) < 0.006;
                info += same ? "  Школо показва " + official + " ✔ съвпада."
                              : "  Школо показва " + official + " – не съвпада, провери списъка.";
            }
            Label lbl = new Label();
            lbl.Text = info; lbl.Dock = DockStyle.Top; lbl.AutoSize = false;
            lbl.Height = Theme.S(48); lbl.Padding = new Padding(Theme.S(10), Theme.S(10), Theme.S(10), 0);
            lbl.Font = Theme.Ui(10.5f, FontStyle.Bold);

            ListView lv = new ListView();
            lv.View = View.Details; lv.FullRowSelect = true; lv.MultiSelect = false;
            lv.HideSelection = false; lv.Dock = DockStyle.Fill;
            lv.Columns.Add("Предмет", Theme.S(300));
            lv.Columns.Add("Оценки", Theme.S(200));
            lv.Columns.Add("Брой", Theme.S(50));
            lv.Columns.Add("Среден", Theme.S(70));
            foreach (Subject s in list)
            {
                List<string> gs = new List<string>();
                foreach (double g in s.Grades) gs.Add(GradeUtil.FmtGrade(g));
                ListViewItem it = new ListViewItem(s.Name);
                it.SubItems.Add(string.Join(" ", gs.ToArray()));
                it.SubItems.Add(s.Grades.Count.ToString());
                it.SubItems.Add(s.Avg.ToString("0.00", CultureInfo.InvariantCulture));
                // The Subject is kept on the row so the selected-subject button can recover its
                // grades.
                it.Tag = s;
                lv.Items.Add(it);
            }
            // Preselecting the first row lets the selected-subject button work without a click;
            // MultiSelect being off means at most one row is selected.
            if (lv.Items.Count > 0) lv.Items[0].Selected = true;

            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Bottom; bar.AutoSize = true;
            bar.Padding = new Padding(Theme.S(8));
            // Right-to-left flow puts the first-added button, saveAll, at the right edge.
            bar.FlowDirection = FlowDirection.RightToLeft;
            Button saveAll = new Button(); saveAll.Text = "Запази всички в „Предмети“"; saveAll.AutoSize = true;
            // Each action closes both the picker and this browser window, so the import ends after
            // one choice.
            saveAll.Click += delegate { main.ImportSubjects(list); f.Close(); this.Close(); };
            Button selectedToCalc = new Button(); selectedToCalc.Text = "Избраният предмет → калкулатор"; selectedToCalc.AutoSize = true;
            selectedToCalc.Click += delegate
            {
                // Clicking with no row selected does nothing and leaves both windows open.
                if (lv.SelectedItems.Count == 0) return;
                Subject s = (Subject)lv.SelectedItems[0].Tag;
                main.ApplyGrades(s.Grades); f.Close(); this.Close();
            };
            Button allToCalc = new Button(); allToCalc.Text = "Всички оценки → калкулатор"; allToCalc.AutoSize = true;
            allToCalc.Click += delegate
            {
                List<double> all = new List<double>();
                // Grades from every subject are merged into one flat list, so subject boundaries
                // are lost in the calculator.
                foreach (Subject s in list) all.AddRange(s.Grades);
                main.ApplyGrades(all); f.Close(); this.Close();
            };
            bar.Controls.Add(saveAll); bar.Controls.Add(selectedToCalc); bar.Controls.Add(allToCalc);

            // The list is Fill-docked and added first so the Top label and Bottom bar, docked
            // before it, keep their space.
            f.Controls.Add(lv); f.Controls.Add(lbl); f.Controls.Add(bar);
            f.ShowDialog(this);
            // A form shown with ShowDialog is not disposed when it closes, so it is disposed
            // explicitly once the dialog returns.
            f.Dispose();
        }

        // Само включва вградения „Запомни ме“. Не вижда паролата.
        private const string RememberJs = @"(function(){
  if(!document.querySelector('input[type=password]')) return;
  var cb=document.querySelectorAll('input[type=checkbox]');
  for(var i=0;i<cb.length;i++){
    var box=cb[i].closest('label')||cb[i].parentElement; var t=box?(box.innerText||''):'';
    if(/запомни/i.test(t)&&!cb[i].checked) cb[i].click();
  }
})()";

        // Не разчита на CSS класове. Официалният среден се взема от реда със
        // „средноаритметично“. От редовете на предметите (първата клетка е номер) взима само
        // клетките, които по хоризонтала попадат под заглавие „Текущи“.
        // Като резервен вариант – линии с оценки накрая.
        private const string ExtractJs = @"(function(){
  var out=[]; var avg='';
  var SKIPNAME=/^(общ успех|средно|годишен|срок)/i;
  var heads=[];
  var all=document.querySelectorAll('th,td');
  for(var a=0;a<all.length;a++){
    var tt=(all[a].innerText||'').trim();
    if(/^текущи$/i.test(tt)){var r=all[a].getBoundingClientRect(); heads.push([r.left,r.right]);}
  }
  var rows=document.querySelectorAll('tr');
  for(var i=0;i<rows.length;i++){
    var cells=rows[i].children; if(cells.length<3) continue;
    var rowText=(rows[i].innerText||'');
    if(/средноаритметично/i.test(rowText)){var mm=/(\d[.,]\d+)/.exec(rowText); if(mm) avg=mm[1].replace(',','.'); continue;}
    var first=(cells[0].innerText||'').trim();
    if(!/^\d+$/.test(first)) continue;
    var subj=(cells[1].innerText||'').trim().split('\n')[0].trim();
    if(!subj||SKIPNAME.test(subj)) continue;
    var gr=[];
    for(var c=2;c<cells.length;c++){
      if(heads.length>0){
        var cr=cells[c].getBoundingClientRect(); var cx=(cr.left+cr.right)/2; var ok=false;
        for(var h=0;h<heads.length;h++){ if(cx>=heads[h][0]&&cx<=heads[h][1]) ok=true; }
        if(!ok) continue;
      }
      var toks=(cells[c].innerText||'').split(/[\s;]+/);
      for(var k=0;k<toks.length;k++){ var t=toks[k].replace(/[,*]+$/,''); if(/^[2-6]$/.test(t)) gr.push(t); }
    }
    if(gr.length>0) out.push(subj+'\t'+gr.join(' '));
  }
  if(out.length==0){
    var lines=(document.body.innerText||'').split('\n');
    var R=/^(.*[A-Za-zА-Яа-я]{3,}.*?)[\s:–-]+((?:[2-6][\s,;]*)+)$/;
    for(var i=0;i<lines.length;i++){
      var m2=R.exec(lines[i].trim());
      if(m2 && !SKIPNAME.test(m2[1].trim()) && !/средно|общ/i.test(m2[1])) out.push(m2[1].trim()+'\t'+m2[2].trim().replace(/[,;]+/g,' '));
    }
  }
  if(avg) out.push('@avg\t'+avg);
  return out.join('\n');
})()";
    }
}
