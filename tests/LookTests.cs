/*
 * Checks the look: the settings page, the calculator's goal chips and Clear, the light and dark
 * palettes, and which of saved data and command line sets the colors. Theme keeps its current
 * colors in public static Color fields. Palette reads all of them by reflection, so two looks
 * compare field by field. Saved reads the data file back with JavaScriptSerializer to show what a
 * click stored on disk.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace GradeCalc.Tests
{
    // The look: the settings page, the calculator's chips, the palettes and which choice wins.
    public class LookTests
    {
        static Color[] Palette()
        {
            return typeof(Theme).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(Color)).Select(f => (Color)f.GetValue(null)).ToArray();
        }

        static AppData Saved() { return new JavaScriptSerializer().Deserialize<AppData>(File.ReadAllText(App.DataFile)); }

        [Fact]
        public void Settings_switch_the_look_at_once_save_it_and_move_the_goal()
        {
            App.Save("Математика", "6 5 5 4 6");
            App.Run(new[] { "--tab=3" }, m =>
            {
                var page = App.Field<GridPanel[]>(m, "pages")[3];
                // Captured under the starting look, before any click.
                Color lightPaper = Theme.Paper, classicInk = Theme.Ink;
                // Choosing dark repaints the open form at once, with no restart. It moves the
                // selection to its chip and stores "dark".
                App.Click(App.Find<Chip>(page, "Тъмна"));
                Assert.NotEqual(lightPaper, Theme.Paper);
                Assert.Equal(Theme.Paper, m.BackColor);
                Assert.True(App.Find<Chip>(page, "Тъмна").Selected);
                Assert.False(App.Find<Chip>(page, "Като Windows").Selected);
                Assert.Equal("dark", Saved().ThemeMode);

                // The classic blue choice stores WinAccent as false.
                App.Click(App.Find<Chip>(page, "Класическо синьо"));
                Assert.False(Saved().WinAccent);
                Assert.True(App.Find<Chip>(page, "Класическо синьо").Selected);
                // Going back to light restores the starting paper and ink.
                App.Click(App.Find<Chip>(page, "Светла"));
                Assert.Equal(lightPaper, Theme.Paper);
                Assert.Equal(classicInk, Theme.Ink);

                // A comma decimal is read as 4.5; the calculator shows it as "4.50" and the bars
                // use it as their goal.
                App.All<InkField>(page).Single().Box.Text = "4,5";
                Assert.Equal("4.50", JobTests.Box(m, "tbTarget").Text);
                Assert.Equal(4.5, App.Field<BarsView>(m, "bars").Goal);

                var deleteAll = App.Find<Chip>(page, "Изтрий всички предмети");
                App.Answer = DialogResult.No;
                // With No, nothing is deleted from Store.Data; with Yes, both the rows and the
                // saved subjects are emptied while the saved goal stays 4.5.
                App.Click(deleteAll);
                Assert.Single(Store.Data.Subjects);
                App.Answer = DialogResult.Yes;
                App.Click(deleteAll);
                Assert.Empty(App.Field<System.Collections.Generic.List<SubjectRow>>(m, "rows"));
                Assert.Empty(Saved().Subjects);
                Assert.Equal(4.5, Saved().Goal);
            });
        }

        [Fact]
        public void Goal_chips_fill_the_goal_and_Clear_empties_the_inputs()
        {
            App.Save();
            App.Run(new string[0], m =>
            {
                // The list 4 5 averages 4.50 while the average box says 4. The reached message
                // below shows the list wins, since 4 would fall short of 4.50.
                JobTests.Box(m, "tbGrades").Text = "4 5";
                JobTests.Box(m, "tbAvg").Text = "4";
                App.Click(App.Find<Chip>(m, "4.50"));
                Assert.Equal("4.50", JobTests.Box(m, "tbTarget").Text);
                Assert.Equal("Браво! Целта е постигната ✔", JobTests.Summary(m).Message);
                // Only the clicked preset is marked selected.
                Assert.Equal(new[] { "4.50" }, App.Field<System.Collections.Generic.List<Chip>>(m, "presets").Where(c => c.Selected).Select(c => c.Text));

                App.Click(App.Find<Chip>(m, "Изчисти"));
                // Clear empties all three inputs but leaves the goal.
                Assert.Equal("", JobTests.Box(m, "tbGrades").Text + JobTests.Box(m, "tbAvg").Text + JobTests.Box(m, "tbCount").Text);
                Assert.Equal("4.50", JobTests.Box(m, "tbTarget").Text);
            });
        }

        [Fact]
        public void Palettes_differ_an_accent_is_the_ink_and_the_command_line_wins()
        {
            Theme.Apply(false, null);
            var light = Palette();
            Color lightPaper = Theme.Paper;
            Theme.Apply(true, null);
            var dark = Palette();
            Color darkPaper = Theme.Paper, darkInk = Theme.Ink;
            // Every palette color differs between light and dark.
            Assert.All(light.Zip(dark, (l, d) => l != d), Assert.True);
            // 17, 34, 51 is #112233. The accent becomes Ink, and exactly one palette field differs
            // from plain light, so the accent changes nothing but the ink.
            Theme.Apply(false, Color.FromArgb(17, 34, 51));
            Assert.Equal(Color.FromArgb(17, 34, 51), Theme.Ink);
            Assert.Single(light.Zip(Palette(), (l, a) => l != a), changed => changed);

            App.Save();
            // Saved dark without accent makes the next start dark.
            Store.Data.ThemeMode = "dark";
            Store.Data.WinAccent = false;
            Store.Save();
            App.Run(new string[0], m => { Assert.Equal(darkPaper, Theme.Paper); Assert.Equal(darkInk, Theme.Ink); });
            // Command-line theme and accent override the saved dark look.
            App.Run(new[] { "--theme=light", "--accent=#112233" }, m =>
            {
                Assert.Equal(lightPaper, Theme.Paper);
                Assert.Equal(Color.FromArgb(17, 34, 51), Theme.Ink);
            });
        }
    }
}
