/*
 * Draws a horizontal bar chart of per-subject averages on a fixed 2-to-6 scale, with a red
 * vertical line at the goal. SetData copies and sorts the list highest average first, stores the
 * goal, sizes the control to one header plus one row per subject, and requests a repaint. OnPaint
 * then splits the width into a name column and an axis, draws the goal marker and its label, and
 * gives each row a bar and its value. Bars that reach the goal are green; the others are
 * ink-colored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GradeCalc
{
    /// <summary>Наредени от горе надолу предмети, всеки със скициран бар за средния си успех.</summary>
    internal class BarsView : PaperControl
    {
        private List<SubStat> items = new List<SubStat>();
        public double Goal = 5.5;

        public void SetData(List<SubStat> l, double goal)
        {
            // Sorting a copy leaves the caller's list in its own order.
            items = new List<SubStat>(l);
            items.Sort((a, b) => b.Avg.CompareTo(a.Avg));
            Goal = goal;
            // An empty list collapses the control to zero height. For example, three subjects give
            // S(30) plus 3 × S(34): the header band plus three rows.
            Height = items.Count == 0 ? 0 : Theme.S(30) + items.Count * Theme.S(34);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (items.Count == 0) return;
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            int rowH = Theme.S(34), hdrH = Theme.S(28);
            // The name column is capped at S(190) and at 34% of the width. At a width of 400 it is
            // 136 whenever S(190) is larger.
            int nameW = Math.Min(Theme.S(190), (int)(Width * 0.34));
            // axisW is the right end x of the axis, not a length. The S(60) left over at the right
            // holds the value text.
            float axisX = nameW + Theme.S(10), axisW = Width - Theme.S(60);
            // Nothing is drawn when the axis would be shorter than 40 pixels.
            if (axisW - axisX < 40) return;
            double lo = 2, hi = 6;
            // The goal is clamped to [2, 6] and mapped linearly onto the axis. A goal of 5.5 lands
            // at (5.5 − 2) / 4 = 0.875 of the axis length.
            float goalX = axisX + (float)((Math.Max(lo, Math.Min(hi, Goal)) - lo) / (hi - lo)) * (axisW - axisX);

            // отбелязваме целта с червена линия през всички редове
            using (Pen rule = new Pen(Theme.RuleLine, 1.5f))
                g.DrawLine(rule, axisX, hdrH - Theme.S(4), axisX, hdrH + items.Count * rowH);
            using (Pen red = new Pen(Theme.Red, 2.2f))
                g.DrawLine(red, goalX, hdrH - Theme.S(8), goalX, hdrH + items.Count * rowH);
            using (Font fg = Theme.Hand(11))
            using (Brush bg = new SolidBrush(Theme.Red))
            {
                var sf = new StringFormat(); sf.Alignment = StringAlignment.Center;
                g.DrawString("цел " + GradeUtil.Fmt(Goal), fg, bg,
                    Math.Min(Width - Theme.S(30), Math.Max(Theme.S(30), goalX)), 0, sf);
                sf.Dispose();
            }

            using (Font fN = Theme.Ui(10.5f))
            using (Font fV = Theme.Ui(10.5f, FontStyle.Bold))
            using (Brush ink = new SolidBrush(Theme.Ink))
            using (Brush pencil = new SolidBrush(Theme.Pencil))
            {
                for (int i = 0; i < items.Count; i++)
                {
                    var s = items[i];
                    float y = hdrH + i * rowH;
                    // име
                    var sfL = new StringFormat();
                    sfL.Trimming = StringTrimming.EllipsisCharacter;
                    sfL.FormatFlags = StringFormatFlags.NoWrap;
                    sfL.LineAlignment = StringAlignment.Center;
                    string nm = string.IsNullOrEmpty(s.Name) ? "(без име)" : s.Name;
                    g.DrawString(nm, fN, ink, new RectangleF(0, y, nameW, rowH), sfL);
                    sfL.Dispose();

                    // бар: от 2 до цяла шестица
                    float frac = (float)((Math.Max(lo, Math.Min(hi, s.Avg)) - lo) / (hi - lo));
                    // A minimum of S(4) keeps a visible stub for averages at or below 2.
                    float barW = Math.Max(Theme.S(4), frac * (axisW - axisX));
                    var barR = new RectangleF(axisX, y + Theme.S(8), barW, Theme.S(18));
                    // The 1e-9 tolerance lets an average that equals the goal, up to
                    // floating-point error, count as reached.
                    bool ok = s.Avg >= Goal - 1e-9;
                    using (var path = Theme.Round(barR, Theme.S(3)))
                    using (var br = new SolidBrush(Color.FromArgb(215, ok ? Theme.Green : Theme.Ink)))
                        g.FillPath(br, path);
                    var sfV = new StringFormat(); sfV.LineAlignment = StringAlignment.Center;
                    // The value is drawn S(8) past the end of the bar, in the space that axisW
                    // leaves free.
                    g.DrawString(GradeUtil.Fmt(s.Avg), fV, pencil, new RectangleF(axisX + barW + Theme.S(8), y, Theme.S(60), rowH), sfV);
                    sfV.Dispose();
                }
            }
        }
    }
}
