/*
 * Draws a row of tabs and handles mouse and keyboard selection. Rects computes every tab rectangle
 * afresh from the labels' text widths, and both hit testing and painting use it, so clicks land on
 * what is drawn. Clicks and the arrow keys go through Select, which repaints and raises
 * SelectedChanged. Hover is kept in hot only to colour the label under the mouse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GradeCalc
{
    // The navigation as labels with rounded tops standing on the paper.
    // The open one is drawn bold and darker and carries a red stroke under it.
    class TabStrip : Control
    {
        /// <summary>
        /// Assigning Selected directly neither repaints nor raises SelectedChanged; Select does
        /// both.
        /// </summary>
        public int Selected;
        public event EventHandler SelectedChanged;
        /// <summary>
        /// Empty by default; after assigning it, the caller must invalidate the control.
        /// </summary>
        public string[] Tabs = new string[0];
        /// <summary>
        /// -1 means no tab is under the mouse.
        /// </summary>
        int hot = -1;

        public TabStrip()
        {
            // Selectable together with TabStop lets the strip take keyboard focus; ResizeRedraw
            // repaints on every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Theme.S(50); Dock = DockStyle.Top;
            TabStop = true; Cursor = Cursors.Hand;
        }

        List<Rectangle> Rects()
        {
            var list = new List<Rectangle>();
            // Tabs start right of the margin line drawn at x 64.
            int x = Theme.S(76);
            using (Font f = Theme.Ui(11.5f, FontStyle.Bold))
            {
                for (int i = 0; i < Tabs.Length; i++)
                {
                    // Every label is measured in bold, so a tab's width does not change when it is
                    // selected or deselected.
                    int w = TextRenderer.MeasureText(Tabs[i], f).Width + Theme.S(34);
                    // the labels peek above the bottom edge; only the open one
                    // stands all the way up
                    list.Add(new Rectangle(x, Height - Theme.S(40) + (i == Selected ? 0 : Theme.S(5)),
                                           w, Theme.S(40) - (i == Selected ? 0 : Theme.S(5))));
                    x += w + Theme.S(4);
                }
            }
            return list;
        }

        int Hit(Point p)
        {
            // The rectangles, and so the text widths, are recomputed on every hit test.
            var r = Rects();
            for (int i = 0; i < r.Count; i++) if (r[i].Contains(p)) return i;
            return -1;
        }

        public void Select(int i)
        {
            // An out-of-range or already selected index does nothing and raises no event.
            if (i < 0 || i >= Tabs.Length || i == Selected) return;
            Selected = i; Invalidate();
            if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        { base.OnMouseDown(e); Focus(); int i = Hit(e.Location); if (i >= 0) Select(i); }

        protected override void OnMouseMove(MouseEventArgs e)
        { int h = Hit(e.Location); if (h != hot) { hot = h; Invalidate(); } base.OnMouseMove(e); }

        protected override void OnMouseLeave(EventArgs e) { hot = -1; Invalidate(); base.OnMouseLeave(e); }
        protected override bool IsInputKey(Keys k)
        { return k == Keys.Left || k == Keys.Right || base.IsInputKey(k); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // At either end the clamped index equals Selected, so Select returns; with no tabs,
            // Right passes -1, which Select rejects.
            if (e.KeyCode == Keys.Right) Select(Math.Min(Tabs.Length - 1, Selected + 1));
            else if (e.KeyCode == Keys.Left) Select(Math.Max(0, Selected - 1));
            base.OnKeyDown(e);
        }

        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The paper is cleared here because the style flags leave the background to this
            // method.
            g.Clear(Theme.Paper);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // the margin line runs through the whole strip, so the bar
            // stays part of the sheet
            using (Pen mg = new Pen(Theme.MarginLine, 2f)) g.DrawLine(mg, Theme.S(64), 0, Theme.S(64), Height);
            using (Pen l = new Pen(Theme.RuleLine, 1.5f)) g.DrawLine(l, 0, Height - 1, Width, Height - 1);

            var rs = Rects();
            using (Font bold = Theme.Ui(11.5f, FontStyle.Bold))
            using (Font reg = Theme.Ui(11.5f, FontStyle.Regular))
            {
                for (int i = 0; i < rs.Count; i++)
                {
                    Rectangle r = rs[i]; bool sel = i == Selected;
                    float rad = Theme.S(9);
                    using (GraphicsPath p = new GraphicsPath())
                    {
                        // The path is left open at the bottom: up the left side, around the top
                        // corners and down the right side, so DrawPath draws no bottom edge.
                        p.AddLine(r.X, r.Bottom, r.X, r.Y + rad);
                        p.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
                        p.AddLine(r.X + rad, r.Y, r.Right - rad, r.Y);
                        p.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
                        p.AddLine(r.Right, r.Y + rad, r.Right, r.Bottom);
                        using (SolidBrush b = new SolidBrush(sel ? Theme.Paper : Theme.Field)) g.FillPath(b, p);
                        using (Pen pn = new Pen(Theme.RuleLine, 1.5f)) g.DrawPath(pn, p);
                    }
                    if (sel)
                    {
                        // hide the bottom line under the open tab so it reads
                        // as one sheet
                        using (Pen pn = new Pen(Theme.Paper, 3f)) g.DrawLine(pn, r.X + 2, Height - 1, r.Right - 2, Height - 1);
                    }

                    StringFormat sf = new StringFormat(); sf.Alignment = StringAlignment.Center; sf.LineAlignment = StringAlignment.Center;
                    // An unselected tab turns ink only while hovered.
                    Color col = sel ? Theme.Ink : (hot == i ? Theme.Ink : Theme.Pencil);
                    using (SolidBrush b = new SolidBrush(col))
                        g.DrawString(Tabs[i], sel ? bold : reg, b,
                            new RectangleF(r.X, r.Y + 1, r.Width, r.Height), sf);
                    sf.Dispose();
                    if (sel)
                    {
                        float w = g.MeasureString(Tabs[i], bold).Width;
                        // The red stroke spans the measured label width less 2 units at each end,
                        // 7 units above the tab bottom, with a seed that differs for each tab.
                        Theme.Underline(g, r.X + (r.Width - w) / 2f + 2, r.X + (r.Width + w) / 2f - 2,
                                        r.Bottom - Theme.S(7), Theme.Red, 1.8f, 9 + i);
                    }
                }
            }
            if (Focused)
            {
                // a dotted frame shows that the strip has the keyboard focus
                using (Pen fp = new Pen(Theme.Red, 1f) { DashStyle = DashStyle.Dot })
                    g.DrawRectangle(fp, Theme.S(70), 2, Width - Theme.S(78), Height - 5);
            }
        }
    }
}
