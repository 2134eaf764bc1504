using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BaseLibS.Util;
using QueueingSystem;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// Lets the user pick the first and the last processing step of a run. A run may only start
    /// at a step that is a fallback position. OK and Cancel both release the waiting start thread
    /// through ClosePartialProcessing; Ok tells which of them was pressed.
    /// </summary>
    public class PartialProcessingControl : UserControl
    {
        private readonly IDorleRaMainForm mainForm;
        private readonly List<WorkDispatcher> jobs;
        private readonly ListBox firstList;
        private readonly ListBox lastList;
        private readonly int[] firstJobInds;

        public bool Ok { get; private set; }

        public PartialProcessingControl(List<WorkDispatcher> jobs, IDorleRaMainForm mainForm)
        {
            this.jobs = jobs;
            this.mainForm = mainForm;
            firstJobInds = Enumerable.Range(0, jobs.Count).Where(i => jobs[i].IsFallbackPosition).ToArray();
            firstList = new ListBox {Dock = DockStyle.Fill, IntegralHeight = false};
            lastList = new ListBox {Dock = DockStyle.Fill, IntegralHeight = false};
            foreach (int i in firstJobInds)
                firstList.Items.Add(StepText(i));
            for (int i = 0; i < jobs.Count; i++)
                lastList.Items.Add(StepText(i));
            if (firstList.Items.Count > 0)
                firstList.SelectedIndex = 0;
            if (lastList.Items.Count > 0)
                lastList.SelectedIndex = lastList.Items.Count - 1;
            var okButton = new Button {Text = "OK", Dock = DockStyle.Fill, BackColor = DorleRaUtil.unselectedColor};
            okButton.Click += (sender, args) => Close(true);
            var cancelButton = new Button {Text = Loc.Cancel, Dock = DockStyle.Fill, BackColor = DorleRaUtil.unselectedColor};
            cancelButton.Click += (sender, args) => Close(false);
            var grid = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3};
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            grid.Controls.Add(new Label {Text = "First step", Dock = DockStyle.Fill}, 0, 0);
            grid.Controls.Add(new Label {Text = "Last step", Dock = DockStyle.Fill}, 1, 0);
            grid.Controls.Add(firstList, 0, 1);
            grid.Controls.Add(lastList, 1, 1);
            grid.Controls.Add(okButton, 0, 2);
            grid.Controls.Add(cancelButton, 1, 2);
            Controls.Add(grid);
        }

        private string StepText(int i)
        {
            return (i + 1) + "  " + jobs[i].GetMessagePrefix();
        }

        /// <summary>
        /// The indices of the chosen steps, from the first to the last, both included; empty when
        /// the last step comes before the first.
        /// </summary>
        public int[] GetIndices()
        {
            if (firstList.SelectedIndex < 0 || lastList.SelectedIndex < 0)
                return new int[0];
            int first = firstJobInds[firstList.SelectedIndex];
            int last = lastList.SelectedIndex;
            return Enumerable.Range(first, Math.Max(0, last - first + 1)).ToArray();
        }

        private void Close(bool ok)
        {
            Ok = ok;
            mainForm.FormData.ClosePartialProcessing();
        }
    }
}
