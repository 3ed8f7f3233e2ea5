/*
 * Finds, for each subject, the next rounding boundary above its average and how many sixes would
 * lift the average to it, then lists at most six such steps. Build is static and turns SubStat
 * data into NextStep entries sorted by effort. SetData stores that list and sizes the control.
 * OnPaint draws one row per step, or a congratulation message when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GradeCalc
{
    internal class NextStep { public string Name; public double Avg, Target; public int K; }

    /// <summary>Списък „Каква оценка ме дели до по-високо и колко ми трябват шестици”.</summary>
    internal class NextStepsView : PaperControl
    {
        private List<NextStep> items = new List<NextStep>();

        public static List<NextStep> Build(List<SubStat> l)
        {
            var res = new List<NextStep>();
            foreach (var s in l)
            {
                // Subjects with no grades produce no step.
                if (s.N == 0) continue;
                double a = s.Avg;
                // The target is the next x.5 above the average. For 4.3: floor(3.8) = 3, giving
                // 4.5. For exactly 4.5, the epsilon makes floor(4.0) = 4, giving 5.5.
                double tgt = Math.Floor(a - 0.5 + 1e-9) + 1.5;
                // An average of 5.5 or more would give a target of 6.5, so the subject is skipped.
                if (tgt > 5.5 + 1e-9) continue; // вече сме на шестица
                // This solves (Sum + 6k) / (N + k) ≥ tgt for k. With N = 3, Sum = 13 and tgt =
                // 4.5, the value is (13.5 − 13) / 1.5 ≈ 0.33, which becomes 1. The −1e-9 stops an
                // exact integer from rounding up.
                int k = (int)Math.Ceiling((tgt * s.N - s.Sum) / (6 - tgt) - 1e-9);
                // At least one six is always shown, even when the formula yields zero or less.
                if (k < 1) k = 1;
                res.Add(new NextStep { Name = s.Name, Avg = a, Target = tgt, K = k });
            }
            // Fewest sixes come first; ties go to the higher average.
            res.Sort((x, y) => { int c = x.K.CompareTo(y.K); return c != 0 ? c : y.Avg.CompareTo(x.Avg); });
            // Only the first six entries are kept.
            if (res.Count > 6) res.RemoveRange(6, res.Count - 6);
            return res;
        }
        public void SetData(List<NextStep> l)
        {
            // The caller's list is kept by reference, not copied.
            items = l;
            // An empty list still reserves S(50) for the message.
            Height = items.Count == 0 ? Theme.S(50) : items.Count * Theme.S(58);
            Invalidate();
        }
        private static string SixWord(int k) { return k == 1 ? "шестица" : "шестици"; }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            if (items.Count == 0)
            {
                using (Font f = Theme.Hand(13))
                using (Brush b = new SolidBrush(Theme.Green))
                    g.DrawString("Всичко е на шест. Браво! ✔", f, b, 0, Theme.S(8));
                return;
            }
            int rowH = Theme.S(58);
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                float y = i * rowH;
                using (Pen rule = new Pen(Theme.RuleLine, 1.5f))
                    g.DrawLine(rule, 0, y + rowH - 2, Width, y + rowH - 2);
                string nm = string.IsNullOrEmpty(it.Name) ? "(без име)" : it.Name;
                // This rounds the x.5 target half up to the whole grade it produces, so 4.5
                // becomes 5.
                int tg = (int)Math.Floor(it.Target + 0.5);
                using (Font fN = Theme.Ui(11.5f, FontStyle.Bold))
                using (Font fS = Theme.Ui(10f))
                using (Font fH = Theme.Hand(15))
                using (Brush ink = new SolidBrush(Theme.Ink))
                using (Brush pencil = new SolidBrush(Theme.Pencil))
                using (Brush red = new SolidBrush(Theme.Red))
                {
                    var sf = new StringFormat(); sf.Trimming = StringTrimming.EllipsisCharacter; sf.FormatFlags = StringFormatFlags.NoWrap;
                    g.DrawString(nm, fN, ink, new RectangleF(Theme.S(4), y + Theme.S(6), Width * 0.5f, Theme.S(26)), sf);
                    sf.Dispose();
                    g.DrawString(GradeUtil.Fmt(it.Avg) + " → " + GradeUtil.Fmt(it.Target) + ", става " + tg, fS, pencil,
                        Theme.S(4), y + Theme.S(32));
                    // The count text is right-aligned within the right 60% of the row, opposite
                    // the name.
                    var sf2 = new StringFormat(); sf2.Alignment = StringAlignment.Far; sf2.FormatFlags = StringFormatFlags.NoWrap;
                    // колко шестици още трябват
                    g.DrawString("още " + it.K + " " + SixWord(it.K), fH, red,
                        new RectangleF(Width * 0.4f, y + Theme.S(10), Width * 0.6f - Theme.S(4), Theme.S(34)), sf2);
                    sf2.Dispose();
                }
            }
        }
    }
}
