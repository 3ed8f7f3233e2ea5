/*
 * Checks the rules under the screens: how GradeUtil reads grade and number text and writes numbers
 * in any culture, how NextStepsView.Build picks rounding targets and orders them, and the
 * calculator's message for each kind of bad input. Only the last test starts the program; the
 * others call the static methods directly.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace GradeCalc.Tests
{
    // The rules the jobs rest on: reading grades, the next rounding step, the calculator's messages.
    public class RuleTests
    {
        [Fact]
        public void Grade_text_is_read_with_a_point_or_a_comma_and_only_grades_from_2_to_6()
        {
            List<double> g;
            // Spaces and tabs both separate grades, and a comma or a point marks decimals.
            Assert.True(GradeUtil.TryParse(" 6 5,5\t4.5 2 ", out g));
            Assert.Equal(new[] { 6, 5.5, 4.5, 2 }, g);
            // Blank text and null both read as a valid empty list.
            Assert.True(GradeUtil.TryParse("   ", out g));
            Assert.Empty(g);
            Assert.True(GradeUtil.TryParse(null, out g));
            // One bad token fails the whole list. 6 is the top grade and 2 the bottom, so 7 and
            // 1.99 both fail.
            Assert.False(GradeUtil.TryParse("6 5 x", out g));
            Assert.False(GradeUtil.TryParse("6 7", out g));
            Assert.False(GradeUtil.TryParse("1.99", out g));

            double v;
            // TryNum trims and takes a comma, but empty text and words fail.
            Assert.True(GradeUtil.TryNum(" 5,20 ", out v));
            Assert.Equal(5.2, v);
            Assert.False(GradeUtil.TryNum("", out v));
            Assert.False(GradeUtil.TryNum("пет", out v));
        }

        [Fact]
        public void Numbers_are_written_with_a_point_in_any_culture()
        {
            var before = Thread.CurrentThread.CurrentCulture;
            // Bulgarian culture writes a decimal comma, so this shows Fmt and FmtGrade ignore it.
            // Fmt always gives two decimals, and FmtGrade drops a zero fraction. The finally
            // restores the culture for other tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("bg-BG");
            try
            {
                Assert.Equal("5.50", GradeUtil.Fmt(5.5));
                Assert.Equal("5.5", GradeUtil.FmtGrade(5.5));
                Assert.Equal("6", GradeUtil.FmtGrade(6));
                List<double> g;
                Assert.True(GradeUtil.TryParse(GradeUtil.FmtGrade(5.5), out g));
                Assert.Equal(5.5, g.Single());
            }
            finally { Thread.CurrentThread.CurrentCulture = before; }
        }

        static SubStat Stat(string name, params double[] grades) { return new SubStat { Name = name, Grades = grades.ToList() }; }

        [Fact]
        public void Next_steps_aim_at_the_next_rounding_threshold_fewest_sixes_first()
        {
            // Worked cases. h at 5 needs one six, 11/2 = 5.5. g at 3.5 already rounds to 4, so it
            // aims at 4.5: one six gives 13/3 = 4.33 and two give 19/4 = 4.75. a needs four, 33/6
            // = 5.5. i needs ten. d at 6 has no higher step. Ties in K come highest average first,
            // and at most six steps are returned.
            var steps = NextStepsView.Build(new List<SubStat>
            {
                Stat("a", 4, 5),          // exactly 4.5 already rounds to 5: aims at 5.5
                Stat("b", 4, 4, 5),       // 4.33 aims at 4.5
                Stat("c", 5, 6),          // 5.5 rounds to 6: left out
                Stat("d", 6),
                Stat("e", 2, 2, 2, 2), Stat("f", 3), Stat("g", 3, 4), Stat("h", 5),
                Stat("i", 5, 5, 5, 5, 5, 5, 5, 5, 5, 5),   // ten sixes: the seventh, cut off
            });
            Assert.Equal(new[] { "h 5.5 1", "b 4.5 1", "f 3.5 1", "e 2.5 1", "g 4.5 2", "a 5.5 4" },
                steps.Select(s => s.Name + " " + s.Target.ToString(CultureInfo.InvariantCulture) + " " + s.K));
        }

        [Fact]
        public void The_calculator_says_what_is_wrong_with_its_input()
        {
            App.Run(new string[0], m =>
            {
                var grades = JobTests.Box(m, "tbGrades");
                var avg = JobTests.Box(m, "tbAvg");
                var count = JobTests.Box(m, "tbCount");
                var goal = JobTests.Box(m, "tbTarget");
                var s = JobTests.Summary(m);
                Assert.Equal("Напиши оценките си горе или сегашния успех и броя оценки.", s.Message);
                // Each edit re-evaluates at once, so every assertion reads the message for the
                // input typed just before it.
                avg.Text = "5";
                Assert.Equal("Успехът сам не стига: напиши и колко оценки имаш. От броя им зависи колко шестици трябват.", s.Message);
                // A fractional count and an average out of 2–6 give the same message.
                count.Text = "2.5";
                Assert.Equal("Успехът е между 2 и 6, а броят оценки е цяло число.", s.Message);
                count.Text = "3"; avg.Text = "7";
                Assert.Equal("Успехът е между 2 и 6, а броят оценки е цяло число.", s.Message);
                // A typed list overrides the average and count, and a bad list leaves no cards.
                grades.Text = "6 5 7";
                Assert.Equal("В списъка има нещо, което не е оценка. Оценките са между 2 и 6.", s.Message);
                Assert.False(s.Valid);
                Assert.Empty(JobTests.Cards(m));
                grades.Text = "6 6";
                goal.Text = "6.5";
                Assert.Equal("Целта е число между 2 и 6.", s.Message);
                // 6 6 averages 6, above a goal of 5.5, so no cards are needed.
                goal.Text = "5,5";
                Assert.Equal("Браво! Целта е постигната ✔", s.Message);
                Assert.Empty(JobTests.Cards(m));
                // (5 + 6k) / (1 + k) stays below 6 for every k, so a goal of 6 is never reached;
                // the cards still show, all struck.
                grades.Text = "5";
                goal.Text = "6";
                Assert.Equal("С тези оценки целта не се достига", s.Message);
                Assert.All(JobTests.Cards(m), c => Assert.EndsWith("(struck)", c));
            });
        }
    }
}
