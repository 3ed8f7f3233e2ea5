/*
 * Shows one subject as an editable row bound to a SubjectData. The row holds a name field, a
 * grades field and a tools panel with an average badge and two chips. Each text edit copies both
 * fields into Data, recomputes the badge and raises Changed. The chips only raise ToCalc or
 * Removed, and the owner decides what to do with them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GradeCalc
{
    // a row of the journal: name – grades – their average – a button that sends
    // the grades to the calculator + a cross that removes the row
    class SubjectRow : TableLayoutPanel
    {
        public SubjectData Data;
        public InkField NameField, GradesField;
        /// <summary>
        /// Each event is raised with this row as the sender; the row never removes itself.
        /// </summary>
        public event EventHandler Changed, Removed, ToCalc;
        AvgBadge badge = new AvgBadge();

        public SubjectRow(SubjectData d)
        {
            Data = d; BackColor = Color.Transparent;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Dock = DockStyle.Fill;
            ColumnCount = 3;
            // The two text columns share, 36:64, whatever width the auto-sized tools column
            // leaves.
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36f));
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64f));
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Margin = new Padding(0, 0, 0, Theme.S(6));

            NameField = new InkField("предмет"); NameField.Dock = DockStyle.Fill;
            // The initial texts are set before the TextChanged handlers are attached, so building
            // a row neither writes to Data nor raises Changed.
            NameField.Margin = new Padding(0, 0, Theme.S(12), 0); NameField.Box.Text = d.Name;
            GradesField = new InkField("оценки, напр. 6 5 5"); GradesField.Dock = DockStyle.Fill;
            GradesField.Margin = new Padding(0, 0, Theme.S(8), 0); GradesField.Box.Text = d.Grades;

            var tools = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, BackColor = Color.Transparent, Margin = new Padding(0), Dock = DockStyle.Fill };
            badge.Margin = new Padding(0, 0, Theme.S(4), 0);
            var toCalc = new Chip { Text = "Смятай", Margin = new Padding(0, Theme.S(2), Theme.S(4), 0) };
            var rm = new Chip { LinkStyle = true, Danger = true, Text = "×", Margin = new Padding(0, Theme.S(2), 0, 0) };
            var tip = new ToolTip();
            tip.SetToolTip(toCalc, "Прехвърли оценките в калкулатора");
            tip.SetToolTip(rm, "Премахни предмета");
            // The tooltip is disposed together with the row.
            Disposed += delegate { tip.Dispose(); };
            toCalc.Click += delegate { if (ToCalc != null) ToCalc(this, EventArgs.Empty); };
            rm.Click += delegate { if (Removed != null) Removed(this, EventArgs.Empty); };
            tools.Controls.Add(badge); tools.Controls.Add(toCalc); tools.Controls.Add(rm);

            Controls.Add(NameField); Controls.Add(GradesField); Controls.Add(tools);
            NameField.Box.TextChanged += delegate { Sync(); };
            GradesField.Box.TextChanged += delegate { Sync(); };
            RefreshBadge();
        }

        void RefreshBadge()
        {
            List<double> vals;
            bool ok = GradeUtil.TryParse(GradesField.Box.Text, out vals);
            badge.Bad = !ok;
            // A failed parse shows "?", an empty list shows a dash, and otherwise the mean is
            // shown; values 6, 5 and 5 give 16 / 3.
            badge.Avg = ok && vals.Count > 0 ? GradeUtil.Sum(vals) / vals.Count : double.NaN;
            badge.Invalidate();
        }
        void Sync()
        {
            // Data is updated before Changed is raised, so listeners read the new values.
            Data.Name = NameField.Box.Text; Data.Grades = GradesField.Box.Text;
            RefreshBadge();
            if (Changed != null) Changed(this, EventArgs.Empty);
        }
    }
}
