/*
 * Paints the calculator's result. While Valid is false it is a short block with only Message.
 * Otherwise it is taller and shows Cur in a scribbled frame, the message, count and target when
 * there is room, and a 2–6 ruler with a triangle at Cur and a red tick at Target. Callers set the
 * fields and must call Sync after changing Valid so the height follows. SetMsgColor records which
 * theme colour the message uses, and ApplyTheme re-reads that colour from Theme and repaints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace GradeCalc
{
    // The result on the sheet: the big number in a red scribbled frame, the
    // message beside it, and below that a ruler from 2 to 6 with the current
    // average marked on it and a red tick where the target stands.
    class SummaryBlock : PaperControl
    {
        public bool Valid;
        public double Cur, Target;
        public int N;
        public string Message = "";
        public Color MsgColor = Theme.Pencil;

        /// <summary>
        /// Valid starts false, so the first Sync gives the short height.
        /// </summary>
        public SummaryBlock() { Sync(); }

        // remember which colour family the message belongs to, so it can be
        // redrawn in that colour under a new theme
        public bool MsgIsPencil, MsgIsRed, MsgIsGreen;
        public void SetMsgColor(Color c)
        {
            // If the colour matches none of the three, every flag is false and ApplyTheme keeps
            // MsgColor as it is.
            MsgIsPencil = c.Equals(Theme.Pencil);
            MsgIsRed = c.Equals(Theme.Red);
            MsgIsGreen = c.Equals(Theme.Green);
            MsgColor = c;
        }
        public void ApplyTheme()
        {
            // Pencil is checked first, then red, then green.
            if (MsgIsPencil) MsgColor = Theme.Pencil;
            else if (MsgIsRed) MsgColor = Theme.Red;
            else if (MsgIsGreen) MsgColor = Theme.Green;
            Invalidate();
        }

        public void Sync()
        {
            // The valid height leaves room for the ruler, which is drawn relative to the bottom
            // edge.
            Height = Valid ? Theme.S(244) : Theme.S(84);
            Invalidate();
        }

        /// <summary>
        /// Clamps v to 2..6 and maps it linearly onto 0..1: 4.5 gives 0.625, and 1 or 7 give 0 or
        /// 1.
        /// </summary>
        static float Pos(double v) { return (float)((Math.Max(2, Math.Min(6, v)) - 2) / 4); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            if (!Valid)
            {
                using (Font f = Theme.Hand(13f, FontStyle.Regular))
                using (Brush b = new SolidBrush(MsgColor))
                    g.DrawString(Message, f, b, new RectangleF(0, Theme.S(14), Width, Height - Theme.S(14)));
                return;
            }

            // The invariant culture always puts a dot before the decimals, whatever the system
            // locale.
            string big = Cur.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            using (Font f1 = Theme.Hand(40f, FontStyle.Regular))
            using (Font f2 = Theme.Hand(17f, FontStyle.Regular))
            using (Font f3 = Theme.Ui(10.5f, FontStyle.Regular))
            using (Brush ink = new SolidBrush(Theme.Ink))
            using (Brush pencil = new SolidBrush(Theme.Pencil))
            using (Brush msg = new SolidBrush(MsgColor))
            {
                // the number in ink, then a red scribble around it
                SizeF sz = g.MeasureString(big, f1);
                float x0 = Theme.S(10), y0 = Theme.S(8);
                g.DrawString(big, f1, ink, x0 + Theme.S(16), y0 + Theme.S(6));
                RectangleF frame = new RectangleF(x0, y0, sz.Width + Theme.S(24), sz.Height + Theme.S(10));
                Theme.Scribble(g, frame, Theme.Red, 2.6f, 11);

                float tx = frame.Right + Theme.S(22);
                float tw = Width - tx;
                // If 150 units or fewer remain beside the frame, only the number and the ruler are
                // drawn.
                if (tw > Theme.S(150))
                {
                    // the message, the count and the target beside the number, when there is room
                    g.DrawString(Message, f2, msg, new RectangleF(tx, y0 + Theme.S(4), tw, Theme.S(70)));
                    g.DrawString(N + (N == 1 ? " оценка" : " оценки") + " в момента", f3, pencil, tx, y0 + Theme.S(78));
                    g.DrawString("Цел: " + Target.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), f3, pencil, tx, y0 + Theme.S(98));
                }

                // the strip of paper: a 2–6 ruler with the point on it
                float ax = Theme.S(4), ax2 = Width - Theme.S(4), yy = Height - Theme.S(86), h = Theme.S(34);
                RectangleF s = new RectangleF(ax, yy, ax2 - ax, h);
                using (SolidBrush fill = new SolidBrush(Theme.RulerFill))
                using (Pen edge = new Pen(Theme.RulerEdge, 1.2f))
                {
                    g.FillRectangle(fill, s);
                    g.DrawRectangle(edge, s.X, s.Y, s.Width, s.Height);
                }
                using (Pen tickPen = new Pen(Theme.RulerTick, 1f))
                using (Font tf = Theme.Ui(8.5f, FontStyle.Regular))
                using (Brush tb = new SolidBrush(Theme.RulerTick))
                {
                    // The 41 ticks are each a tenth of a grade; every tenth tick is long and
                    // labelled 2 to 6 by integer division (i = 20 gives 4), and every fifth is
                    // medium.
                    for (int i = 0; i <= 40; i++)
                    {
                        float x = ax + (ax2 - ax) * i / 40f;
                        float th = i % 10 == 0 ? Theme.S(14) : (i % 5 == 0 ? Theme.S(10) : Theme.S(6));
                        g.DrawLine(tickPen, x, yy, x, yy + th);
                        if (i % 10 == 0)
                        {
                            StringFormat cf = new StringFormat(); cf.Alignment = StringAlignment.Center;
                            g.DrawString((2 + i / 10).ToString(), tf, tb, x, yy + Theme.S(15), cf);
                            cf.Dispose();
                        }
                    }
                }

                // the current average: an ink triangle pointing down at the ruler
                float xs = ax + Pos(Cur) * (ax2 - ax);
                PointF[] tri = { new PointF(xs - Theme.S(8), yy - Theme.S(16)),
                                 new PointF(xs + Theme.S(8), yy - Theme.S(16)),
                                 new PointF(xs, yy - 1) };
                g.FillPolygon(ink, tri);

                // the red tick on the target
                float xt = ax + Pos(Target) * (ax2 - ax);
                using (Pen redP = new Pen(Theme.Red, 2.4f))
                    g.DrawLine(redP, xt, yy - Theme.S(6), xt, yy + h + Theme.S(4));
                using (Font tf = Theme.Hand(11f, FontStyle.Regular))
                using (Brush rb = new SolidBrush(Theme.Red))
                {
                    StringFormat tc = new StringFormat(); tc.Alignment = StringAlignment.Center;
                    // The label stays at least 24 units from each edge so the centred text is not
                    // cut off.
                    float cxw = Math.Max(Theme.S(24), Math.Min(Width - Theme.S(24), xt));
                    g.DrawString("цел", tf, rb, cxw, yy + h + Theme.S(4), tc);
                    tc.Dispose();
                }
            }
        }
    }
}
