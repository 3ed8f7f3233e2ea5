/*
 * Draws the result widgets and lays them out. ResultRow paints a short figure centred in a square,
 * with a red scribble unless Disabled, and a title and a subline beside it. ResultsPanel places
 * its child controls in one or two columns and sets its own height to fit them. AvgBadge shows one
 * subject's average, a dash or a red question mark. OverallBadge shows the overall average in a
 * scribbled frame with the count and the rounded mark, or a hint while there is no average. Every
 * control paints from public fields, so a caller that changes them must invalidate the control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GradeCalc
{
    class ResultRow : PaperControl
    {
        public string Big = "", Title = "", Sub = "";
        public bool Disabled;
        /// <summary>
        /// Passed to Theme.Scribble together with the square around Big.
        /// </summary>
        public int Seed = 1;
        public ResultRow() { Height = Theme.S(70); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // ruled like the page: a line under the row
            using (Pen l = new Pen(Theme.RuleLine, 1.5f)) g.DrawLine(l, 0, Height - 2, Width, Height - 2);

            int size = Theme.S(46);
            // A square of side size, centred vertically and lifted by S(2); if S returned its
            // argument, Height 70 gives a top of (70 - 46) / 2 - 2 = 10.
            RectangleF circ = new RectangleF(Theme.S(6), (Height - size) / 2f - Theme.S(2), size, size);
            using (Font big = Theme.Hand(20f, FontStyle.Regular))
            using (Brush bb = new SolidBrush(Disabled ? Theme.Pencil : Theme.Ink))
            {
                StringFormat sf = new StringFormat(); sf.Alignment = StringAlignment.Center; sf.LineAlignment = StringAlignment.Center;
                g.DrawString(Big, big, bb, circ, sf);
                sf.Dispose();
            }
            // a red scribble around the figure, unless the row is disabled
            if (!Disabled) Theme.Scribble(g, circ, Theme.Red, 2.4f, Seed);

            // Text starts 18 units to the right of the square.
            float tx = circ.Right + Theme.S(18);
            using (Font f1 = Theme.Hand(15f, Disabled ? FontStyle.Strikeout : FontStyle.Regular))
            using (Font f2 = Theme.Ui(10f, FontStyle.Regular))
            using (Brush bt = new SolidBrush(Disabled ? Theme.Pencil : Theme.Ink))
            using (Brush bs = new SolidBrush(Theme.Pencil))
            {
                // long text stays on one line and is cut off with an ellipsis
                StringFormat sf = new StringFormat(); sf.Trimming = StringTrimming.EllipsisCharacter;
                sf.FormatFlags = StringFormatFlags.NoWrap;
                // The title band runs from y 8 to 40 and the subline band from 40 to 62; both
                // share the no-wrap, ellipsis format.
                g.DrawString(Title, f1, bt, new RectangleF(tx, Theme.S(8), Width - tx, Theme.S(32)), sf);
                g.DrawString(Sub, f2, bs, new RectangleF(tx, Theme.S(40), Width - tx, Theme.S(22)), sf);
                sf.Dispose();
            }
        }
    }

    class ResultsPanel : Panel
    {
        // spacing between the columns, in the same pixels as the controls
        public int Gap { get { return Theme.S(18); } }

        public ResultsPanel()
        { DoubleBuffered = true; BackColor = Color.Transparent; }

        // two cards side by side while there is room for both, otherwise one
        // below the other
        public void Relayout()
        {
            int w = ClientSize.Width;
            // A zero or negative width moves no child and leaves the height unchanged.
            if (w <= 0) return;
            int cols = w >= Theme.S(640) ? 2 : 1;
            // Column width after removing the gaps; with w = 1000 and a gap of 18, two columns are
            // (1000 - 18) / 2 = 491 wide.
            int cw = (w - Gap * (cols - 1)) / cols;
            int i = 0, y = 0, rowH = 0;
            foreach (Control c in this.Controls)
            {
                int col = i % cols;
                // A new row starts below the tallest control of the previous row, so cards of
                // unequal height never overlap.
                if (col == 0 && i > 0) { y += rowH; rowH = 0; }
                // Only position and width change; each control keeps its own height.
                c.SetBounds(col * (cw + Gap), y, cw, c.Height);
                rowH = Math.Max(rowH, c.Height);
                i++;
            }
            int total = Controls.Count == 0 ? 0 : y + rowH;
            // Setting Height raises OnResize and so calls Relayout again, but the width is the
            // same, so the second pass finds the same total and stops here.
            if (Height != total) Height = total;
        }

        protected override void OnResize(EventArgs e)
        { base.OnResize(e); Relayout(); }
    }

    // the subject's average; a red question mark when the grades can't be read
    class AvgBadge : PaperControl
    {
        /// <summary>
        /// NaN means there is no average to show.
        /// </summary>
        public double Avg = double.NaN;
        public bool Bad;
        public AvgBadge() { Size = new Size(Theme.S(70), Theme.S(40)); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // Bad wins over NaN, and NaN wins over a number.
            string t = Bad ? "?" : (double.IsNaN(Avg) ? "–" : GradeUtil.Fmt(Avg));
            Color c = Bad ? Theme.Red : (double.IsNaN(Avg) ? Theme.Pencil : Theme.Ink);
            using (Font f = Theme.Hand(15f, FontStyle.Regular))
            using (Brush b = new SolidBrush(c))
            {
                StringFormat sf = new StringFormat(); sf.Alignment = StringAlignment.Center; sf.LineAlignment = StringAlignment.Center;
                g.DrawString(t, f, b, new RectangleF(0, 0, Width, Height), sf);
                sf.Dispose();
            }
        }
    }

    // the overall average over all subjects, framed in a red scribble,
    // with the subject count and the rounded mark beside it
    class OverallBadge : PaperControl
    {
        public double Avg = double.NaN;
        public int Count;
        public OverallBadge() { Height = Theme.S(104); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // With no average, only the hint text is drawn.
            if (double.IsNaN(Avg))
            {
                using (Font h = Theme.Hand(13f, FontStyle.Regular))
                using (Brush b = new SolidBrush(Theme.Pencil))
                    g.DrawString("Добави предмет и напиши оценките му – общият успех се смята сам.", h, b, new RectangleF(0, Theme.S(20), Width, Height));
                return;
            }
            string txt = GradeUtil.Fmt(Avg);
            using (Font f = Theme.Hand(34f, FontStyle.Regular))
            using (Font handFont = Theme.Hand(15f, FontStyle.Regular))
            using (Font sub = Theme.Ui(10.5f, FontStyle.Regular))
            using (Brush ink = new SolidBrush(Theme.Ink))
            using (Brush pencil = new SolidBrush(Theme.Pencil))
            using (Brush red = new SolidBrush(Theme.Red))
            {
                SizeF sz = g.MeasureString(txt, f);
                float x0 = Theme.S(8), y0 = Theme.S(6);
                g.DrawString(txt, f, ink, x0 + Theme.S(14), y0 + Theme.S(5));
                // The frame is sized from the measured text plus padding, and the text above is
                // drawn 14 and 5 units inside it.
                RectangleF frame = new RectangleF(x0, y0, sz.Width + Theme.S(20), sz.Height + Theme.S(8));
                Theme.Scribble(g, frame, Theme.Red, 2.4f, 31);
                float tx = frame.Right + Theme.S(20);
                g.DrawString("Общ успех", handFont, red, tx, y0 + Theme.S(4));
                // Rounds half up, so 4.5 gives 5 and 4.49 gives 4; an average of 6.5 or more would
                // give 7, so it is capped at 6.
                int rounded = (int)Math.Floor(Avg + 0.5); if (rounded > 6) rounded = 6;
                // Count == 1 picks the singular noun.
                g.DrawString("по " + Count + (Count == 1 ? " предмет" : " предмета") + ", закръглен " + rounded, sub, pencil, tx, y0 + Theme.S(46));
            }
        }
    }
}
