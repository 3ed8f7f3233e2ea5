/*
 * Drives the whole program through MainForm, one test per user job. App.Run starts it with
 * command-line arguments and hands the form to a callback. The callback reads the form's private
 * fields by name through App.Field, types into their boxes, clicks their chips and reads back the
 * results. Tests that call App.Save first write the data file the next start loads. App.Answer is
 * the reply given to the next confirmation, and App.Messages collects each shown message as
 * "title: text".
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GradeCalc.Tests
{
    // One test a job of ../shared/JOBS.md, each through the program as a user starts it.
    public class JobTests
    {
        internal static TextBox Box(MainForm m, string name) { return App.Field<TextBox>(m, name); }
        internal static SummaryBlock Summary(MainForm m) { return App.Field<SummaryBlock>(m, "summary"); }
        /// <summary>
        /// Each card is flattened to "big title / sub", with " (struck)" added when the row is
        /// disabled, so a whole result list compares with one Assert.Equal in panel order.
        /// </summary>
        internal static List<string> Cards(MainForm m)
        {
            return App.Field<ResultsPanel>(m, "results").Controls.Cast<ResultRow>()
                .Select(r => r.Big + " " + r.Title + " / " + r.Sub + (r.Disabled ? " (struck)" : "")).ToList();
        }
        /// <summary>
        /// The pages index as the tests use them: 0 calculator, 1 subjects, 2 statistics, 3
        /// settings.
        /// </summary>
        static GridPanel Page(MainForm m, int i) { return App.Field<GridPanel[]>(m, "pages")[i]; }
        static List<SubjectRow> Rows(MainForm m) { return App.Field<List<SubjectRow>>(m, "rows"); }

        [Fact]
        public void Starts_on_the_chosen_tab_and_the_strip_switches_pages()
        {
            App.Run(new[] { "--tab=2" }, m =>
            {
                var tabs = App.Field<TabStrip>(m, "tabs");
                Assert.Equal(2, tabs.Selected);
                Assert.True(Page(m, 2).Visible);
                // Right from tab 2 shows page 3 and hides page 2, so only one page is visible at a
                // time.
                App.Key(tabs, Keys.Right);
                Assert.True(Page(m, 3).Visible);
                Assert.False(Page(m, 2).Visible);
                // A second Right on the last tab keeps tab 3 selected, so the strip does not wrap
                // around.
                App.Key(tabs, Keys.Right);
                Assert.Equal(3, tabs.Selected);
                // A press 90 scaled pixels from the left and 10 above the bottom lands on the
                // first tab and shows page 0; Theme.S scales the pixel values.
                App.Call(tabs, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, Theme.S(90), tabs.Height - Theme.S(10), 0));
                Assert.True(Page(m, 0).Visible);
            });
        }

        [Fact]
        public void Calculator_shows_how_many_more_sixes_reach_the_goal()
        {
            App.Run(new string[0], m =>
            {
                // The grades 6 5 5 4 6 sum to 26 over 5, giving 5.20. Three sixes give 44/8 =
                // 5.50. Fives, fours and threes are not above 5.50, so no number of them reaches
                // the goal. The mixes add one five: 4×6 + 1×5 is 55/10 = 5.50.
                var expected = new[]
                {
                    "6 Още 3 шестици / успехът става 5.50",
                    "5 Само петици / не помагат: не са над целта 5.50 (struck)",
                    "4 Само четворки / не помагат: не са над целта 5.50 (struck)",
                    "3 Само тройки / не помагат: не са над целта 5.50 (struck)",
                    "+ Или комбинация / 4×6 + 1×5,  5×6 + 1×5,  6×6 + 1×5",
                };
                // The goal box starts at 5.50 with no saved or typed goal.
                Assert.Equal("5.50", Box(m, "tbTarget").Text);
                Box(m, "tbGrades").Text = "6 5 5 4 6";
                Assert.True(Summary(m).Valid);
                Assert.Equal("5.20", GradeUtil.Fmt(Summary(m).Cur));
                Assert.Equal("Още 0.30 до целта", Summary(m).Message);
                Assert.Equal(expected, Cards(m));

                // the rows of the old result are disposed when it is dropped
                var shown = App.Field<ResultsPanel>(m, "results").Controls.Cast<Control>().ToList();
                // Emptying the grade list drops the old result, and its rows must be disposed
                // rather than only removed from the panel.
                Box(m, "tbGrades").Text = "";
                Assert.All(shown, r => Assert.True(r.IsDisposed));
                // The average-plus-count path, 5.20 over 5 grades, must give the same message and
                // cards as the list that has that average.
                Box(m, "tbAvg").Text = "5.20";
                Box(m, "tbCount").Text = "5";
                Assert.Equal("Още 0.30 до целта", Summary(m).Message);
                Assert.Equal(expected, Cards(m));
            });
        }

        [Fact]
        public void Subjects_are_typed_averaged_removed_and_back_at_the_next_start()
        {
            // Starts from saved data without subjects, so both rows below are the only ones.
            App.Save();
            App.Run(new[] { "--tab=1" }, m =>
            {
                var page = Page(m, 1);
                App.Click(App.Find<Chip>(page, "+ Добави предмет"));
                App.Click(App.Find<Chip>(page, "+ Добави предмет"));
                var rows = Rows(m);
                // One non-grade token makes the whole field bad, not only the "x".
                rows[0].NameField.Box.Text = "Химия"; rows[0].GradesField.Box.Text = "6 5 x";
                var badge = App.All<AvgBadge>(rows[0]).Single();
                Assert.True(badge.Bad);
                rows[0].GradesField.Box.Text = "6 5";
                Assert.False(badge.Bad);
                // 5.5 is (6 + 5) / 2.
                Assert.Equal(5.5, badge.Avg);
                rows[1].NameField.Box.Text = "Музика"; rows[1].GradesField.Box.Text = "4";
                var overall = App.Field<OverallBadge>(m, "overall");
                // 4.75 is the mean of the subject averages, (5.5 + 4) / 2, not of all three
                // grades, which would be 5.00; Count is the number of subjects.
                Assert.Equal(4.75, overall.Avg);
                Assert.Equal(2, overall.Count);

                // With No the confirmation is still shown, as Messages proves, but the row stays.
                App.Answer = DialogResult.No;
                App.Click(App.Find<Chip>(rows[1], "×"));
                Assert.Equal(new[] { "Премахване: Да премахна ли „Музика“ и оценките му?" }, App.Messages);
                App.Answer = DialogResult.Yes;
                App.Click(App.Find<Chip>(rows[1], "×"));
                Assert.Single(Rows(m));

                // saved half a second after the typing stops
                App.WaitFor(() => File.Exists(App.DataFile) && File.ReadAllText(App.DataFile).Contains("6 5"), 5);
            });
            // A second start reads only what was saved: the removed row is gone and the first
            // keeps its name and grades.
            App.Run(new[] { "--tab=1" }, m =>
            {
                var row = Rows(m).Single();
                Assert.Equal("Химия", row.NameField.Box.Text);
                Assert.Equal("6 5", row.GradesField.Box.Text);
            });
        }

        [Fact]
        public void A_subjects_grades_and_all_grades_go_to_the_calculator()
        {
            // Name and grade pairs; the third subject has no grades.
            App.Save("Математика", "6 5 5 4 6", "Физика", "4 5", "Празен", "");
            App.Run(new[] { "--tab=1" }, m =>
            {
                var rows = Rows(m);
                // The second row's grades go to the calculator, which becomes the visible page and
                // averages 4 5 to 4.50.
                App.Click(App.Find<Chip>(rows[1], "Смятай"));
                Assert.True(Page(m, 0).Visible);
                Assert.Equal("4 5", Box(m, "tbGrades").Text);
                Assert.Equal("4.50", GradeUtil.Fmt(Summary(m).Cur));

                // All subjects' grades are joined in row order, and the empty subject adds
                // nothing.
                App.Click(App.Find<Chip>(Page(m, 1), "Всички оценки → калкулатор"));
                Assert.Equal("6 5 5 4 6 4 5", Box(m, "tbGrades").Text);

                // A subject without valid grades gives a message instead of a calculation.
                App.Click(App.Find<Chip>(rows[2], "Смятай"));
                Assert.Equal(new[] { "Няма оценки: Първо напиши валидни оценки (между 2 и 6)." }, App.Messages);
            });
            App.Save();
            App.Run(new string[0], m =>
            {
                App.Click(App.Find<Chip>(Page(m, 1), "Всички оценки → калкулатор"));
                // With no subjects at all, the all-grades button gives a different message.
                Assert.Equal(new[] { "Няма оценки: Още няма оценки в предметите." }, App.Messages);
            });
        }

        [Fact]
        public void Statistics_of_two_subjects()
        {
            App.Save();
            App.Run(new[] { "--tab=2" }, m =>
            {
                // Without subjects the statistics show the empty note in place of the bars.
                Assert.True(App.Field<EmptyNote>(m, "statsEmpty").Visible);
                Assert.False(App.Field<BarsView>(m, "bars").Visible);

                App.Click(App.Find<Chip>(Page(m, 1), "+ Добави предмет"));
                App.Click(App.Find<Chip>(Page(m, 1), "+ Добави предмет"));
                Rows(m)[0].NameField.Box.Text = "История"; Rows(m)[0].GradesField.Box.Text = "4 5 3";
                Rows(m)[1].NameField.Box.Text = "Математика"; Rows(m)[1].GradesField.Box.Text = "6 5 5 4 6";
                App.Key(App.Field<TabStrip>(m, "tabs"), Keys.Right);

                Assert.False(App.Field<EmptyNote>(m, "statsEmpty").Visible);
                // Math is 26/5 = 5.20 and history is 12/3 = 4.00, with 5 + 3 = 8 grades in all.
                Assert.Equal("Най-силен: Математика (5.20). Най-слаб: История (4.00). Общо 8 оценки.",
                    App.Field<ThemedLabel>(m, "highlights").Text);
                var bars = App.Field<List<SubStat>>(App.Field<BarsView>(m, "bars"), "items");
                // Bars go from the highest average down.
                Assert.Equal(new[] { "Математика", "История" }, bars.Select(s => s.Name));
                // Counts run from six down to two: two sixes, three fives, two fours, one three,
                // no twos.
                Assert.Equal(new[] { 2, 3, 2, 1, 0 }, App.Field<int[]>(App.Field<TallyView>(m, "tally"), "counts"));
                var next = App.Field<List<NextStep>>(App.Field<NextStepsView>(m, "nextView"), "items");
                // History at 4.00 aims at 4.5 and one six gives 18/4 = 4.5. Math at 5.20 aims at
                // 5.5 and needs three, 44/8 = 5.5. Fewer sixes come first.
                Assert.Equal(new[] { "История 4.5 1", "Математика 5.5 3" }, next.Select(n => n.Name + " " + n.Target + " " + n.K));
            });
        }

        [Fact]
        public void Demo_shows_seven_subjects_and_leaves_the_saved_ones()
        {
            App.Save("Химия", "6 5");
            // The file's exact bytes before the demo run, compared after it.
            byte[] before = File.ReadAllBytes(App.DataFile);
            App.Run(new[] { "--demo", "--tab=1" }, m =>
            {
                Assert.Equal(new[] { "Математика", "Български език", "Английски", "История", "Физика", "Биология", "Информатика" },
                    Rows(m).Select(r => r.NameField.Box.Text));
                Rows(m)[0].GradesField.Box.Text = "2 2";
                // Waiting until the save timer stops means any save the edit triggered has run, so
                // an unchanged file shows that demo edits are not written over the saved subjects.
                App.WaitFor(() => false == App.Field<Timer>(m, "saveTimer").Enabled, 5);
            });
            Assert.Equal(before, File.ReadAllBytes(App.DataFile));
        }
    }
}
