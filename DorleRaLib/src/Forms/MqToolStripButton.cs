/*
 * A 22-pixel toolbar button that flips its State on every click and passes the new value to
 * StateChanged subscribers.
 */
using System;
using System.Windows.Forms;

namespace DorleRaLib.Forms
{
    public class MqToolStripButton : ToolStripButton
    {
        internal bool State;

        public EventHandler<bool> StateChanged;
        public MqToolStripButton()
        {
            this.Width = 22;
            this.Height = 22;
            this.Click += OnClick;
        }

        internal virtual void OnClick(object o, EventArgs eventArgs)
        {
            State = !State;
            StateChanged?.Invoke(this, State);
        }
    }
}
