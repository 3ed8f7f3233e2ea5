/*
 * Runs a grade calculator window with four pages (calculator, subjects, statistics, settings) that
 * a tab strip switches between. Subject data lives in Store.Data. Row edits restart a 500 ms timer
 * that saves, then refresh the overall badge and the statistics. Bulk actions save at once and
 * rebuild the rows. Any text change in the four calculator boxes recalculates the target results.
 * The constructor must build every page before it wires handlers or applies the theme, because
 * those use fields the builders assign. The theme comes from forced program settings, the stored
 * mode or the system, and is applied again whenever Windows preferences change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GradeCalc
{
    public class MainForm : Form
    {
        /// <summary>
        /// Order matters: index 0 is the calculator and 2 is statistics, which ShowTab checks by
        /// number, and the pages array is filled in the same order.
        /// </summary>
        static readonly string[] TabNames = { "Калкулатор", "Предмети", "Статистика", "Настройки" };

        TabStrip tabs;
        Panel host;
        /// <summary>
        /// One page per tab, indexed like TabNames; ShowTab makes exactly one of them visible.
        /// </summary>
        GridPanel[] pages = new GridPanel[4];
        /// <summary>
        /// Debounce timer for saving; ScheduleSave restarts it, so a burst of edits produces a
        /// single Store.Save.
        /// </summary>
        Timer saveTimer;

        // Калкулатор
        TextBox tbGrades, tbAvg, tbCount, tbTarget;
        SummaryBlock summary;
        ResultsPanel results;
        List<Chip> presets = new List<Chip>();
        /// <summary>
        /// Parallel to presets and to the tip names in BuildCalc; CalculateCore highlights the chip
        /// whose value equals the typed target.
        /// </summary>
        double[] presetVals = { 3, 3.5, 4.5, 5.5, 6 };

        // Предмети
        OverallBadge overall;
        TableLayoutPanel rowsPanel;
        /// <summary>
        /// Holds one SubjectRow per entry of Store.Data.Subjects, in the same order, because AddRow
        /// appends to both this list and rowsPanel.
        /// </summary>
        List<SubjectRow> rows = new List<SubjectRow>();

        // Статистика
        EmptyNote statsEmpty;
        ThemedLabel highlights;
        SectionTitle sectBars, sectTally, sectNext;
        BarsView bars;
        TallyView tally;
        NextStepsView nextView;

        // Настройки
        List<Chip> themeChips = new List<Chip>(), accentChips = new List<Chip>();
        ThemedLabel envInfo;

        /// <summary>
        /// Used only in ApplyTheme, and only once the window handle exists, to make the window
        /// frame and the page scrollbars follow the dark setting.
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);

        /// <summary>
        /// Construction order: the pages are built first because ApplyTheme, Calculate and the
        /// refresh methods read fields such as summary, results and envInfo that the Build methods
        /// assign.
        /// </summary>
        public MainForm()
        {
            Text = "Калкулатор за оценки";
            Font = Theme.Ui(10f);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Theme.S(780), Theme.S(740));
            MinimumSize = new Size(Theme.S(620), Theme.S(560));
            // A missing or unreadable embedded icon is ignored and the default icon stays.
            try { Icon = new Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico")); } catch { }

            host = new Panel { Dock = DockStyle.Fill };
            Controls.Add(host);
            tabs = new TabStrip { Tabs = TabNames };
            Controls.Add(tabs);

            pages[0] = BuildCalc();
            pages[1] = BuildSubjects();
            pages[2] = BuildStats();
            pages[3] = BuildSettings();
            // Every page starts hidden; ShowTab at the end of the constructor reveals the selected
            // one.
            foreach (var p in pages) { p.Dock = DockStyle.Fill; p.Visible = false; host.Controls.Add(p); }

            saveTimer = new Timer { Interval = 500 };
            // Stopping first makes each restart of the timer save exactly once.
            saveTimer.Tick += (s, e) => { saveTimer.Stop(); Store.Save(); };

            tabs.SelectedChanged += (s, e) => ShowTab(tabs.Selected);
            // Every keystroke in any of the four inputs recomputes; programmatic text changes such
            // as preset chips or ApplyGrades trigger this as well.
            tbGrades.TextChanged += (s, e) => Calculate();
            tbAvg.TextChanged += (s, e) => Calculate();
            tbCount.TextChanged += (s, e) => Calculate();
            tbTarget.TextChanged += (s, e) => Calculate();
            Resize += (s, e) => results.Relayout();

            ApplyTheme();
            Calculate();
            RefreshOverall();
            RefreshStats();
            RefreshSettingsUI();
            // Clamps the requested start tab to a valid index: 7 becomes 3 and -1 becomes 0.
            tabs.Selected = Math.Max(0, Math.Min(3, Program.StartTab));
            ShowTab(tabs.Selected);

            // SystemEvents is static, so the handler is removed on close; otherwise it would keep
            // calling into the closed form.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnPrefChanged;
            // Also writes any edits still waiting on the debounce timer.
            FormClosed += (s, e) => { Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnPrefChanged; Store.Save(); };
            // Applied again here because the handle now exists, so the frame and page window-theme
            // calls inside ApplyTheme can run.
            Shown += (s, e) => { ApplyTheme(); if (tabs.Selected == 0) tbGrades.Focus(); };
        }

        /// <summary>
        /// The preference event may arrive off the UI thread, so the work is posted with
        /// BeginInvoke; that call needs a handle, hence the early return.
        /// </summary>
        void OnPrefChanged(object s, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            if (!IsHandleCreated) return;
            BeginInvoke((Action)(() => { ApplyTheme(); RefreshSettingsUI(); }));
        }

        /// <summary>
        /// Shows page i and keeps the strip in sync. Statistics are rebuilt on entry, and the
        /// calculator results are laid out again because the width may have changed while hidden.
        /// </summary>
        void ShowTab(int i)
        {
            for (int k = 0; k < pages.Length; k++) pages[k].Visible = (k == i);
            // When called from the SelectedChanged handler the index already matches, so the strip
            // is not set again.
            if (tabs.Selected != i) { tabs.Selected = i; tabs.Invalidate(); }
            if (i == 2) RefreshStats();
            if (i == 0) results.Relayout();
        }

        // ---------- theming ----------

        public void ApplyTheme()
        {
            bool dark;
            if (Program.ForceDark >= 0) dark = Program.ForceDark == 1;
            else if (Store.Data.ThemeMode == "dark") dark = true;
            else if (Store.Data.ThemeMode == "light") dark = false;
            else dark = Theme.SystemDark();

            Color? accent = Program.ForceAccent ?? (Store.Data.WinAccent ? Theme.SystemAccent() : (Color?)null);
            Theme.Apply(dark, accent);

            BackColor = Theme.Paper;
            host.BackColor = Theme.Paper;
            if (IsHandleCreated)
            {
                int v = dark ? 1 : 0;
                // Sends the dark flag to DWM attribute 20 and, when that call returns a nonzero
                // result, tries attribute 19 with the same flag.
                if (DwmSetWindowAttribute(Handle, 20, ref v, 4) != 0) DwmSetWindowAttribute(Handle, 19, ref v, 4);
                // Reading p.Handle creates the page handle if needed; failures of the theme call
                // are ignored per page.
                foreach (var p in pages)
                    try { SetWindowTheme(p.Handle, dark ? "DarkMode_Explorer" : "Explorer", null); } catch { }
            }
            // Theme.Apply has already changed the palette, so every InkField and ThemedLabel in
            // the tree re-reads its colors here.
            Retheme(this);
            summary.ApplyTheme();
            var sys = Theme.SystemAccent();
            // Formats the system accent as hex, e.g. R 0, G 120, B 215 gives "#0078D7"; with no
            // accent the text says none.
            string sysHex = sys.HasValue ? string.Format("#{0:X2}{1:X2}{2:X2}", sys.Value.R, sys.Value.G, sys.Value.B) : "няма";
            envInfo.Text = "Windows сега е в " + (Theme.SystemDark() ? "тъмен" : "светъл") + " режим, акцентният му цвят е " + sysHex + ".";
            Invalidate(true);
        }

        /// <summary>
        /// Depth-first walk of the whole control tree, invalidating every control so owner-drawn
        /// ones repaint with the new palette.
        /// </summary>
        void Retheme(Control c)
        {
            var f = c as InkField; if (f != null) f.ApplyTheme();
            var l = c as ThemedLabel; if (l != null) l.ApplyTheme();
            c.Invalidate();
            foreach (Control ch in c.Controls) Retheme(ch);
        }

        // ---------- page scaffolding ----------

        GridPanel NewPage(string title, string sub, out TableLayoutPanel stack)
        {
            var p = new GridPanel { AutoScroll = true, Padding = new Padding(Theme.S(92), Theme.S(22), Theme.S(32), Theme.S(28)) };
            stack = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.Transparent, ColumnCount = 1
            };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            p.Controls.Add(stack);
            var tb = new TitleBlock(title, sub) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, Theme.S(6)) };
            stack.Controls.Add(tb);
            return p;
        }

        /// <summary>
        /// Two equal columns: controls given span 1 sit side by side, while span 2 takes the full
        /// row.
        /// </summary>
        TableLayoutPanel NewInputTable()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.Transparent, ColumnCount = 2,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 50), new ColumnStyle(SizeType.Percent, 50) },
                Margin = new Padding(0, 0, 0, Theme.S(10))
            };
        }

        // ---------- Calculator page ----------

        GridPanel BuildCalc()
        {
            TableLayoutPanel stack;
            var p = NewPage("Калкулатор за оценки", "Колко шестици или петици ти трябват, за да стигнеш целта?", out stack);
            var t = NewInputTable();

            AddLabel(t, "Твоите оценки", 2);
            tbGrades = AddBox(t, "напр.  6 5 5 4 6", 2);
            AddLabel(t, "…или ако знаеш само успеха си", 2);
            tbAvg = AddBox(t, "сегашен успех, напр. 5.20", 1);
            tbCount = AddBox(t, "брой оценки", 1);
            AddLabel(t, "Какъв успех искаш да стигнеш", 2);

            var targetRow = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, WrapContents = true,
                Margin = new Padding(0), BackColor = Color.Transparent
            };
            // The target field starts from the stored default goal, so the first Calculate already
            // has a target.
            var ink = new InkField(null) { Width = Theme.S(84) };
            ink.Box.Text = GradeUtil.Fmt(Store.Data.Goal);
            ink.Margin = new Padding(0, 0, Theme.S(12), 0);
            tbTarget = ink.Box;
            targetRow.Controls.Add(ink);
            var tips = new ToolTip();
            string[] tipNames = { "Среден 3", "Добър 4", "Много добър 5", "Отличен 6 (от 5.50)", "Шест" };
            for (int k = 0; k < presetVals.Length; k++)
            {
                // Copied into a loop-local variable so each chip's click handler sets its own
                // preset value.
                double v = presetVals[k];
                var ch = new Chip();
                ch.Text = GradeUtil.Fmt(v);
                tips.SetToolTip(ch, tipNames[k]);
                ch.Margin = new Padding(0, 0, Theme.S(6), 0);
                // Setting the text raises TextChanged, which runs Calculate and re-highlights the
                // presets.
                ch.Click += (s, e) => { tbTarget.Text = GradeUtil.Fmt(v); };
                presets.Add(ch);
                targetRow.Controls.Add(ch);
            }
            {
                var clear = new Chip { LinkStyle = true, Text = "Изчисти", Margin = new Padding(Theme.S(4), 0, 0, 0) };
                // Clears the grade inputs but leaves the target as it is.
                clear.Click += (s, e) => { tbGrades.Text = ""; tbAvg.Text = ""; tbCount.Text = ""; tbGrades.Focus(); };
                targetRow.Controls.Add(clear);
            }
            t.Controls.Add(targetRow);
            t.SetColumnSpan(targetRow, 2);

            var go = new Chip { Primary = true, Text = "Вземи оценките от Школо", Margin = new Padding(0, Theme.S(14), 0, 0) };
            go.Click += (s, e) => OpenShkolo();
            t.Controls.Add(go);
            t.SetColumnSpan(go, 2);

            stack.Controls.Add(t);
            summary = new SummaryBlock { Dock = DockStyle.Fill, Margin = new Padding(0, Theme.S(6), 0, Theme.S(12)) };
            stack.Controls.Add(summary);
            results = new ResultsPanel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            stack.Controls.Add(results);
            return p;
        }

        // ---------- Subjects page ----------

        GridPanel BuildSubjects()
        {
            TableLayoutPanel stack;
            var p = NewPage("Предмети", "Оценките ти по предмети. Запазват се сами.", out stack);

            overall = new OverallBadge { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, Theme.S(8)) };
            stack.Controls.Add(overall);

            rowsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.Transparent, ColumnCount = 1
            };
            rowsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rowsPanel.Margin = new Padding(0, 0, 0, Theme.S(8));
            stack.Controls.Add(rowsPanel);

            var bar = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, WrapContents = true,
                BackColor = Color.Transparent, Margin = new Padding(0)
            };
            var add = new Chip { Primary = true, Text = "+ Добави предмет", Margin = new Padding(0, 0, Theme.S(8), 0) };
            add.Click += (s, e) => AddSubject();
            var fromWeb = new Chip { Text = "Вземи от Школо", Margin = new Padding(0) };
            fromWeb.Click += (s, e) => OpenShkolo();
            var toCalc = new Chip { Text = "Всички оценки → калкулатор", Margin = new Padding(Theme.S(8), 0, 0, 0) };
            // Gathers grades only from subjects whose text parses to at least one grade (see
            // GetStats) and sends them all to the calculator as one list.
            toCalc.Click += (s, e) =>
            {
                var all = new List<double>();
                foreach (var ss in GetStats()) all.AddRange(ss.Grades);
                if (all.Count == 0) { MessageBox.Show(this, "Още няма оценки в предметите.", "Няма оценки"); return; }
                ApplyGrades(all);
                ShowTab(0);
            };
            bar.Controls.Add(add);
            bar.Controls.Add(fromWeb);
            bar.Controls.Add(toCalc);
            stack.Controls.Add(bar);

            foreach (var d in Store.Data.Subjects) AddRow(d);
            return p;
        }

        /// <summary>
        /// Wires one row to its SubjectData. Edits schedule a save and refresh the badge and
        /// statistics.
        /// </summary>
        void AddRow(SubjectData d)
        {
            var r = new SubjectRow(d);
            r.Changed += (s, e) => { ScheduleSave(); RefreshOverall(); RefreshStats(); };
            r.Removed += (s, e) =>
            {
                // Confirmation is asked only when the subject has grade text; an empty subject is
                // removed at once.
                if (!string.IsNullOrEmpty(d.Grades) &&
                    MessageBox.Show(this, "Да премахна ли „" + (string.IsNullOrEmpty(d.Name) ? "предмета" : d.Name) + "“ и оценките му?",
                        "Премахване", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Removes the subject from the data, the row list and the panel, then disposes the
                // row, so the three stay aligned.
                Store.Data.Subjects.Remove(d);
                rows.Remove(r);
                rowsPanel.Controls.Remove(r);
                r.Dispose();
                ScheduleSave(); RefreshOverall(); RefreshStats();
            };
            r.ToCalc += (s, e) =>
            {
                List<double> g;
                // A row is sent to the calculator only if its grades parse and are non-empty.
                if (!GradeUtil.TryParse(d.Grades, out g) || g.Count == 0)
                { MessageBox.Show(this, "Първо напиши валидни оценки (между 2 и 6).", "Няма оценки"); return; }
                ApplyGrades(g);
                ShowTab(0);
            };
            rows.Add(r);
            rowsPanel.Controls.Add(r);
        }

        /// <summary>
        /// Because AddRow appends, the last row is the new one; the page scrolls to it and focuses
        /// its name field.
        /// </summary>
        void AddSubject()
        {
            var d = new SubjectData();
            Store.Data.Subjects.Add(d);
            AddRow(d);
            var r = rows[rows.Count - 1];
            pages[1].ScrollControlIntoView(r);
            r.NameField.Box.Focus();
            RefreshOverall();
        }

        /// <summary>
        /// Used after bulk changes to Store.Data.Subjects: disposes every row and recreates them
        /// from the data so the rows list matches the list again.
        /// </summary>
        void RebuildRows()
        {
            foreach (var r in rows) { rowsPanel.Controls.Remove(r); r.Dispose(); }
            rows.Clear();
            foreach (var d in Store.Data.Subjects) AddRow(d);
            RefreshOverall(); RefreshStats();
        }

        /// <summary>
        /// Merges imported subjects by name, compared trimmed and case-insensitively in the current
        /// culture, so " Math" matches "math". A matching subject's grades are replaced, not
        /// appended; unmatched names are added. If the import repeats a name, the later entry wins.
        /// Saves immediately, rebuilds the rows and shows the subjects tab.
        /// </summary>
        public void ImportSubjects(List<Subject> list)
        {
            foreach (var s in list)
            {
                SubjectData d = null;
                foreach (var ex in Store.Data.Subjects)
                    if (string.Equals(ex.Name.Trim(), s.Name.Trim(), StringComparison.CurrentCultureIgnoreCase)) { d = ex; break; }
                var parts = new List<string>();
                foreach (double g in s.Grades) parts.Add(GradeUtil.FmtGrade(g));
                if (d == null)
                {
                    d = new SubjectData { Name = s.Name };
                    Store.Data.Subjects.Add(d);
                }
                d.Grades = string.Join(" ", parts.ToArray());
            }
            Store.Save();
            RebuildRows();
            ShowTab(1);
        }

        /// <summary>
        /// A subject whose text fails to parse or holds no grades is left out entirely, so one bad
        /// entry hides that subject from the badge, the statistics and the combined list.
        /// </summary>
        List<SubStat> GetStats()
        {
            var list = new List<SubStat>();
            foreach (var d in Store.Data.Subjects)
            {
                List<double> g;
                if (!GradeUtil.TryParse(d.Grades, out g) || g.Count == 0) continue;
                var s = new SubStat();
                s.Name = d.Name;
                s.Grades = g;
                list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// The overall value is the mean of subject averages, not of all grades: one subject at
        /// 6.00 with 10 grades and one at 4.00 with a single grade give 5.00. With no subjects it
        /// is NaN.
        /// </summary>
        void RefreshOverall()
        {
            var list = GetStats();
            double sum = 0; foreach (var s in list) sum += s.Avg;
            overall.Avg = list.Count == 0 ? double.NaN : sum / list.Count;
            overall.Count = list.Count;
            overall.Invalidate();
        }

        /// <summary>
        /// Restarting means the save happens 500 ms after the last change.
        /// </summary>
        void ScheduleSave() { saveTimer.Stop(); saveTimer.Start(); }

        // ---------- Stats page ----------

        GridPanel BuildStats()
        {
            TableLayoutPanel stack;
            var p = NewPage("Статистика", "Къде си силен и какво да поправиш първо.", out stack);
            statsEmpty = new EmptyNote { Message = "Още няма предмети с оценки. Добави ги в раздел „Предмети“ или ги вземи от Школо.", Dock = DockStyle.Fill };
            stack.Controls.Add(statsEmpty);

            highlights = new ThemedLabel { Strong = true, Font = Theme.Ui(11f), Margin = new Padding(0, 0, 0, Theme.S(6)) };
            stack.Controls.Add(highlights);

            sectBars = new SectionTitle("Среден успех по предмет") { Dock = DockStyle.Fill };
            stack.Controls.Add(sectBars);
            bars = new BarsView { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, Theme.S(12)) };
            stack.Controls.Add(bars);

            sectTally = new SectionTitle("Колко оценки от всеки вид") { Dock = DockStyle.Fill };
            stack.Controls.Add(sectTally);
            tally = new TallyView { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, Theme.S(12)) };
            stack.Controls.Add(tally);

            sectNext = new SectionTitle("Какво да поправиш първо") { Dock = DockStyle.Fill };
            stack.Controls.Add(sectNext);
            nextView = new NextStepsView { Dock = DockStyle.Fill };
            stack.Controls.Add(nextView);
            return p;
        }

        /// <summary>
        /// Shows either the empty note or every statistic. The data views get the parsed subjects,
        /// and the bars also get the stored goal.
        /// </summary>
        void RefreshStats()
        {
            var list = GetStats();
            bool has = list.Count > 0;
            statsEmpty.Visible = !has;
            highlights.Visible = has;
            sectBars.Visible = sectTally.Visible = sectNext.Visible = bars.Visible = tally.Visible = nextView.Visible = has;
            if (!has) return;

            bars.SetData(list, Store.Data.Goal);
            tally.SetData(list);
            nextView.SetData(NextStepsView.Build(list));

            // Strict comparisons keep the earliest subject on ties, so with equal averages the
            // first one listed is both best and worst.
            SubStat best = list[0], worst = list[0];
            foreach (var s in list)
            {
                if (s.Avg > best.Avg) best = s;
                if (s.Avg < worst.Avg) worst = s;
            }
            int total = 0; foreach (var s in list) total += s.N;
            string bn = string.IsNullOrEmpty(best.Name) ? "(без име)" : best.Name;
            string wn = string.IsNullOrEmpty(worst.Name) ? "(без име)" : worst.Name;
            // With one subject, best and worst are the same, so only the total count is shown.
            highlights.Text = list.Count == 1
                ? "Имаш " + total + " оценки по 1 предмет."
                : "Най-силен: " + bn + " (" + GradeUtil.Fmt(best.Avg) + "). Най-слаб: " + wn + " (" + GradeUtil.Fmt(worst.Avg) + "). Общо " + total + " оценки.";
        }

        // ---------- Settings page ----------

        GridPanel BuildSettings()
        {
            TableLayoutPanel stack;
            var p = NewPage("Настройки", "Тема, цвят и цел по подразбиране.", out stack);
            var t = NewInputTable();

            AddLabel(t, "Тема", 2);
            t.Controls.Add(ChipRow(themeChips, new[] { "Като Windows", "Светла", "Тъмна" }, new[] { "auto", "light", "dark" }, true));
            // The chip row is the control just added, so it is found as the last entry in the
            // table.
            t.SetColumnSpan(t.Controls[t.Controls.Count - 1], 2);

            AddLabel(t, "Цвят на мастилото", 2);
            t.Controls.Add(ChipRow(accentChips, new[] { "Цвят от Windows", "Класическо синьо" }, new[] { "win", "classic" }, false));
            t.SetColumnSpan(t.Controls[t.Controls.Count - 1], 2);

            envInfo = new ThemedLabel { Margin = new Padding(0, Theme.S(8), 0, Theme.S(6)) };
            t.Controls.Add(envInfo);
            t.SetColumnSpan(envInfo, 2);

            AddLabel(t, "Цел по подразбиране", 2);
            var goalInk = new InkField("напр. 5.50") { Width = Theme.S(110), Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 0, Theme.S(4)) };
            goalInk.Box.Text = GradeUtil.Fmt(Store.Data.Goal);
            // Only values from 2 to 6 are stored. Other text leaves the previous goal in place. A
            // valid goal also overwrites the calculator target, which recalculates there, and
            // refreshes the goal shown in the bars.
            goalInk.Box.TextChanged += (s, e) =>
            {
                double v;
                if (GradeUtil.TryNum(goalInk.Box.Text, out v) && v >= 2 && v <= 6)
                {
                    Store.Data.Goal = v;
                    ScheduleSave();
                    tbTarget.Text = GradeUtil.Fmt(v);
                    RefreshStats();
                }
            };
            t.Controls.Add(goalInk);
            t.SetColumnSpan(goalInk, 2);

            AddLabel(t, "Школо", 2);
            var note = new ThemedLabel
            {
                Text = "Вграденият браузър пази паролата и влизането ти в профила на Windows (шифровано), за да не пишеш всеки път.",
                Margin = new Padding(0, 0, 0, Theme.S(6))
            };
            t.Controls.Add(note);
            t.SetColumnSpan(note, 2);
            var forget = new Chip { LinkStyle = true, Danger = true, Text = "Забрави паролата и влизането в Школо", Margin = new Padding(0) };
            forget.Click += (s, e) =>
            {
                if (MessageBox.Show(this, "Да изтрия ли запомнената парола и влизането в Школо? Следващия път ще влезеш наново.",
                        "Забравяне", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                try
                {
                    // Deletes the embedded browser's profile folder under local application data;
                    // this fails while the browser still holds its files, which the catch reports.
                    string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "GradeCalc", "WebView2");
                    if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
                    MessageBox.Show(this, "Готово. Паролата и влизането са изтрити.", "Забравяне");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Не мога да изтрия сега (браузърът още работи). Затвори програмата, отвори я наново и опитай пак.\n" + ex.Message, "Забравяне");
                }
            };
            t.Controls.Add(forget);
            t.SetColumnSpan(forget, 2);

            var delAll = new Chip { LinkStyle = true, Danger = true, Text = "Изтрий всички предмети", Margin = new Padding(0, Theme.S(18), 0, 0) };
            delAll.Click += (s, e) =>
            {
                if (MessageBox.Show(this, "Да изтрия ли всички предмети и оценки? Това не може да се върне.",
                        "Изтриване", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;
                // Saved immediately rather than through the timer, then the rows are rebuilt from
                // the now empty list.
                Store.Data.Subjects.Clear();
                Store.Save();
                RebuildRows();
            };
            t.Controls.Add(delAll);
            t.SetColumnSpan(delAll, 2);

            stack.Controls.Add(t);
            return p;
        }

        /// <summary>
        /// Creates one chip per name. Tag holds its key for RefreshSettingsUI. A click stores
        /// either the theme mode key or whether the key is "win", then saves, re-themes and updates
        /// the selection marks.
        /// </summary>
        FlowLayoutPanel ChipRow(List<Chip> store, string[] names, string[] keys, bool isTheme)
        {
            var fp = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
                BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, Theme.S(4)), Dock = DockStyle.Fill
            };
            for (int i = 0; i < names.Length; i++)
            {
                // Copied per iteration so each chip's handler keeps its own key.
                string key = keys[i];
                var c = new Chip { Text = names[i], Tag = key, Margin = new Padding(0, 0, Theme.S(8), 0) };
                c.Click += (s, e) =>
                {
                    if (isTheme) Store.Data.ThemeMode = key; else Store.Data.WinAccent = (key == "win");
                    Store.Save();
                    ApplyTheme();
                    RefreshSettingsUI();
                };
                store.Add(c);
                fp.Controls.Add(c);
            }
            return fp;
        }

        /// <summary>
        /// A theme chip is selected when its key equals the stored mode, so a stored value outside
        /// the three keys selects none. For accents the "win" chip is selected when WinAccent is
        /// true and "classic" when it is false.
        /// </summary>
        void RefreshSettingsUI()
        {
            foreach (var c in themeChips) { c.Selected = ((string)c.Tag == Store.Data.ThemeMode); c.Invalidate(); }
            foreach (var c in accentChips) { c.Selected = (((string)c.Tag == "win") == Store.Data.WinAccent); c.Invalidate(); }
        }

        // ---------- actions ----------

        public void ApplyGrades(List<double> grades)
        {
            var parts = new List<string>();
            foreach (double g in grades) parts.Add(GradeUtil.FmtGrade(g));
            tbAvg.Text = "";
            tbCount.Text = "";
            tbGrades.Text = string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// The grades box is cleared first because any non-empty grades text takes precedence over
        /// the average and count in CalculateCore.
        /// </summary>
        public void ApplyAverage(double avg, int count)
        {
            tbGrades.Text = "";
            tbAvg.Text = GradeUtil.Fmt(avg);
            tbCount.Text = count.ToString();
        }

        /// <summary>
        /// Extracts the embedded WebView2 loader into the application data folder, rewriting it
        /// only when it is missing or its size differs, loads it, and then opens the Школо form
        /// modally. Any failure is shown as a message box.
        /// </summary>
        void OpenShkolo()
        {
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GradeCalc");
                System.IO.Directory.CreateDirectory(dir);
                string loader = System.IO.Path.Combine(dir, "WebView2Loader.dll");
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("wv2loader.dll"))
                    if (!System.IO.File.Exists(loader) || new System.IO.FileInfo(loader).Length != s.Length)
                        using (var o = System.IO.File.Create(loader)) s.CopyTo(o);
                Program.LoadLibrary(loader);

                using (var f = new ShkoloForm(this))
                    f.ShowDialog(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Грешка");
            }
        }

        // ---------- calculator ----------

        void AddLabel(TableLayoutPanel t, string text, int span)
        {
            var l = new ThemedLabel { Text = text, Margin = new Padding(0, Theme.S(10), 0, Theme.S(4)) };
            t.Controls.Add(l);
            t.SetColumnSpan(l, span);
        }

        /// <summary>
        /// A single-column box gets a right margin so two boxes placed side by side have a gap
        /// between them.
        /// </summary>
        TextBox AddBox(TableLayoutPanel t, string hint, int span)
        {
            var f = new InkField(hint) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, span == 1 ? Theme.S(14) : 0, Theme.S(4)) };
            t.Controls.Add(f);
            t.SetColumnSpan(f, span);
            return f.Box;
        }

        static string F(double v) { return GradeUtil.Fmt(v); }

        /// <summary>
        /// Switches the summary to a message-only state and removes any result rows.
        /// </summary>
        void SetMsg(string text, Color c)
        {
            summary.Valid = false;
            summary.Message = text;
            summary.SetMsgColor(c);
            ClearResults();
            summary.Sync();
        }

        void ClearResults()
        {
            // Result rows are disposed, not only removed, because Controls.Clear does not dispose
            // them. Disposing a row takes it out of the collection, so the loop runs from the end.
            for (int i = results.Controls.Count - 1; i >= 0; i--) results.Controls[i].Dispose();
            results.Relayout();
        }

        /// <summary>
        /// Any exception from the calculation is appended to a log file in the temp folder,
        /// ignoring logging errors, and shown as a red message.
        /// </summary>
        void Calculate()
        {
            try { CalculateCore(); }
            catch (Exception ex)
            {
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gradecalc.log"), ex.ToString() + "\r\n"); }
                catch { }
                SetMsg("Грешка: " + ex.Message, Theme.Red);
            }
        }

        /// <summary>
        /// Input precedence: a non-empty grades list is used; otherwise the average and count are.
        /// Then the target is checked, and a row is shown for each grade from 6 down to 3.
        /// </summary>
        void CalculateCore()
        {
            double target;
            bool hasGoal = GradeUtil.TryNum(tbTarget.Text, out target);
            for (int k = 0; k < presets.Count; k++)
            {
                // A preset is highlighted when the target equals its value within 1e-9, so typing
                // "5.5" highlights the 5.5 chip.
                presets[k].Selected = hasGoal && Math.Abs(target - presetVals[k]) < 1e-9;
                presets[k].Invalidate();
            }

            double sum; int n;
            string gradesText = tbGrades.Text.Trim();
            if (gradesText.Length > 0)
            {
                List<double> g;
                if (!GradeUtil.TryParse(gradesText, out g))
                { SetMsg("В списъка има нещо, което не е оценка. Оценките са между 2 и 6.", Theme.Red); return; }
                sum = GradeUtil.Sum(g); n = g.Count;
            }
            else
            {
                double avg, cnt;
                if (!GradeUtil.TryNum(tbAvg.Text, out avg) || !GradeUtil.TryNum(tbCount.Text, out cnt))
                {
                    if (tbAvg.Text.Trim().Length > 0) SetMsg("Успехът сам не стига: напиши и колко оценки имаш. От броя им зависи колко шестици трябват.", Theme.Pencil);
                    else SetMsg("Напиши оценките си горе или сегашния успех и броя оценки.", Theme.Pencil);
                    return;
                }
                // The count must be a whole number of at least 1. For example, average 5.2 with
                // count 10 gives sum 52 and n 10.
                if (avg < 2 || avg > 6 || cnt < 1 || cnt != Math.Floor(cnt))
                { SetMsg("Успехът е между 2 и 6, а броят оценки е цяло число.", Theme.Red); return; }
                n = (int)cnt;
                sum = avg * n;
            }
            // Reached when the grades text is non-empty but parses to no grades.
            if (n == 0) { SetMsg("Напиши оценките си горе.", Theme.Pencil); return; }

            if (!hasGoal || target < 2 || target > 6)
            { SetMsg("Целта е число между 2 и 6.", Theme.Red); return; }

            double cur = sum / n;
            summary.Valid = true;
            summary.Cur = cur; summary.Target = target; summary.N = n;

            ClearResults();
            // The 1e-9 tolerance counts 5.4999999999 as reaching 5.5.
            if (cur >= target - 1e-9)
            {
                summary.Message = "Браво! Целта е постигната ✔";
                summary.SetMsgColor(Theme.Green);
                summary.Sync();
                return;
            }
            summary.Message = "Още " + F(target - cur) + " до целта";
            summary.SetMsgColor(Theme.Red);
            summary.Sync();

            bool any = false;
            for (int grade = 6; grade >= 3; grade--)
            {
                var row = new ResultRow() { Big = grade.ToString(), Seed = 20 + grade };
                // A grade at or below the target cannot lift the average above it, so its row is
                // shown disabled instead of computed.
                if (grade <= target)
                {
                    row.Disabled = true;
                    row.Title = "Само " + Word(grade);
                    row.Sub = "не помагат: не са над целта " + F(target);
                }
                else
                {
                    // Smallest x with (sum + x·grade)/(n + x) >= target gives x >= (target·n −
                    // sum)/(grade − target). For example, sum 14, n 3 and target 5.5 with sixes give
                    // (16.5 − 14)/0.5 = 5, so five more sixes. The −1e-9 keeps a floating result
                    // like 5.0000000001 from rounding up to 6. The divisor is positive because
                    // grades at or below the target are handled in the other branch.
                    int x = (int)Math.Ceiling((target * n - sum) / (grade - target) - 1e-9);
                    // Guarantees at least one grade is suggested even if rounding gives zero.
                    if (x < 1) x = 1;
                    double newAvg = (sum + x * grade) / (n + x);
                    row.Title = "Още " + x + " " + Word(grade);
                    row.Sub = "успехът става " + F(newAvg);
                    any = true;
                }
                results.Controls.Add(row);
            }

            // For targets in [5, 6), looks for up to three mixes: for each count of sixes from 1
            // to 12, the first count of fives from 1 to 80 that still reaches the target. With sum
            // 14, n 3 and target 5.5, counts of one to five sixes find no valid number of fives,
            // and six sixes with one five gives 55/10 = 5.5, so the first mix is 6×6 + 1×5.
            if (target >= 5 && target < 6)
            {
                var combos = new List<string>();
                for (int x6 = 1; x6 <= 12 && combos.Count < 3; x6++)
                    for (int x5 = 1; x5 <= 80; x5++)
                        if ((sum + 6 * x6 + 5 * x5) / (n + x6 + x5) >= target - 1e-9)
                        { combos.Add(x6 + "×6 + " + x5 + "×5"); break; }
                if (combos.Count > 0)
                {
                    var row = new ResultRow() { Big = "+", Seed = 40 };
                    row.Title = "Или комбинация";
                    row.Sub = string.Join(",  ", combos.ToArray());
                    results.Controls.Add(row);
                }
            }
            // No row was computed only when every grade from 3 to 6 is at or below the target,
            // meaning a target of 6 not yet reached; e.g. current 5.80 with target 6.
            if (!any)
            {
                summary.Message = "С тези оценки целта не се достига";
                summary.SetMsgColor(Theme.Red);
                summary.Sync();
            }

            results.Relayout();
        }

        /// <summary>
        /// Grades 6, 5 and 4 have their own words; every other value gets the word for threes,
        /// though the calculator only calls it with 3 to 6.
        /// </summary>
        static string Word(int grade)
        {
            if (grade == 6) return "шестици";
            if (grade == 5) return "петици";
            if (grade == 4) return "четворки";
            return "тройки";
        }
    }
}
