/*
 * Counts every grade across all subjects, rounded to whole grades from 2 to 6, and draws one row
 * per grade with tally marks in bundles of five plus the total. SetData rebuilds the counts and
 * fixes the height at five rows. OnPaint walks from 6 down to 2, draws each digit crossed by a red
 * scribble, then draws tally marks when they fit and the number in all cases.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GradeCalc
{
    /// <summary>Гроздчета 2..6 с брой вертикални черти на група по 5.</summary>
    internal class TallyView : PaperControl
    {
        /// <summary>
        /// The index is 6 minus the grade, so 6 maps to 0 and 2 maps to 4.
        /// </summary>
        private int[] counts = new int[5]; // индекс 0 = шесторки
        public void SetData(System.Collections.Generic.List<SubStat> l)
        {
            counts = new int[5];
            foreach (var s in l) foreach (double g in s.Grades)
            {
                // Halves round up, so 4.5 counts as 5 and 3.49 as 3. The next line clamps anything
                // outside 2..6 into the nearest end.
                int n = (int)Math.Floor(g + 0.5); // закръгляне до най-близката цяла оценка
                if (n < 2) n = 2; if (n > 6) n = 6;
                counts[6 - n]++;
            }
            // The height does not depend on the data, since all five rows are always drawn.
            Height = Theme.S(8) + 5 * Theme.S(46);
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int rowH = Theme.S(46);
            // v and row move in step, so row r shows grade 6 − r, matching the counts index.
            for (int v = 6, row = 0; row < 5; row++, v--)
            {
                float y = Theme.S(4) + row * rowH;
                using (Pen rule = new Pen(Theme.RuleLine, 1.5f))
                    g.DrawLine(rule, 0, y + rowH - 2, Width, y + rowH - 2);
                // цифра, задраскана с червено
                var digR = new RectangleF(Theme.S(4), y + Theme.S(3), Theme.S(36), Theme.S(36));
                using (Font f = Theme.Hand(15))
                using (Brush b = new SolidBrush(Theme.Ink))
                {
                    var sf = new StringFormat(); sf.Alignment = StringAlignment.Center; sf.LineAlignment = StringAlignment.Center;
                    g.DrawString(v.ToString(), f, b, digR, sf);
                    sf.Dispose();
                }
                Theme.Scribble(g, digR, Theme.Red, 1.8f, 50 + v);

                int c = counts[row];
                float x0 = Theme.S(62);
                if (c == 0)
                {
                    using (Font f = Theme.Ui(10.5f))
                    using (Brush b = new SolidBrush(Theme.Pencil))
                        g.DrawString("няма", f, b, x0, y + Theme.S(12));
                    continue;
                }
                float span = Width - x0 - Theme.S(50);
                // This is the number of bundles of five, rounded up: 12 marks give 3 groups of 5,
                // 5 and 2.
                int groups = (c + 4) / 5;
                float gap = Theme.S(36);
                // When the groups would not fit in the span, the marks are skipped and only the
                // count is drawn.
                if (groups * gap <= span)
                {
                    // The seed depends only on the grade, so the jitter is identical on every
                    // repaint.
                    var rnd = new Random(v * 7);
                    using (Pen quill = new Pen(Theme.Ink, 2.2f))
                    {
                        quill.StartCap = quill.EndCap = LineCap.Round;
                        int left = c;
                        for (int gi = 0; gi < groups; gi++)
                        {
                            float gx = x0 + gi * gap;
                            int inG = Math.Min(5, left); left -= inG;
                            // A group draws at most four upright strokes; a full group of five
                            // gets a diagonal across them instead of a fifth.
                            int full = Math.Min(4, inG);
                            for (int k = 0; k < full; k++)
                            {
                                // dx lies within ±0.8. Top and bottom shift in opposite
                                // directions, which tilts each stroke slightly.
                                float dx = (float)(rnd.NextDouble() - 0.5) * 1.6f;
                                g.DrawLine(quill, gx + k * Theme.S(7) + dx, y + Theme.S(8), gx + k * Theme.S(7) - dx, y + Theme.S(34));
                            }
                            if (inG == 5) g.DrawLine(quill, gx - Theme.S(4), y + Theme.S(30), gx + Theme.S(26), y + Theme.S(11));
                        }
                    }
                }
                using (Font f = Theme.Ui(11f, FontStyle.Bold))
                using (Brush b = new SolidBrush(Theme.Pencil))
                {
                    var sf = new StringFormat(); sf.Alignment = StringAlignment.Far;
                    // The count is right-aligned in the last S(48) of the row, the area that span
                    // leaves free.
                    g.DrawString(c.ToString(), f, b, new RectangleF(Width - Theme.S(48), y + Theme.S(12), Theme.S(46), Theme.S(24)), sf);
                    sf.Dispose();
                }
            }
        }
    }
}
