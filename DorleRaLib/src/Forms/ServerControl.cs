using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// The server tab: the DorleRaServer processes running on this computer, refreshed on request.
    /// </summary>
    public class ServerControl : UserControl
    {
        private readonly ListView processList;

        public ServerControl()
        {
            processList = new ListView {Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true};
            processList.Columns.Add("Process", 200);
            processList.Columns.Add("Id", 80);
            processList.Columns.Add("Started", 160);
            var refreshButton = new Button {Text = "Refresh", Dock = DockStyle.Top, Height = 24};
            refreshButton.Click += (sender, args) => RefreshList();
            Controls.Add(processList);
            Controls.Add(refreshButton);
            Name = "ServerControl";
            RefreshList();
        }

        private void RefreshList()
        {
            processList.Items.Clear();
            foreach (Process p in Process.GetProcessesByName("DorleRaServer"))
            {
                string started;
                try
                {
                    started = p.StartTime.ToString("g");
                }
                catch (Exception)
                {
                    started = "";
                }
                processList.Items.Add(new ListViewItem(new[] {p.ProcessName, p.Id.ToString(), started}));
            }
        }
    }
}
