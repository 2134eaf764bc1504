/*
 * A 22-pixel split button whose drop-down clicks update check marks, show the chosen item's image
 * or text on the button, and raise Selectionchanged with the item's Tag or, without one, its
 * index.
 */
using System;
using System.Windows.Forms;

namespace DorleRaLib.Forms
{
    public class MqToolStripSplitButton : ToolStripSplitButton
    {
        internal ToolStripItem SelectedItem;

        public EventHandler<Object> Selectionchanged;
        public bool MultiCheck = false;
        public MqToolStripSplitButton()
        {
            this.Width = 22;
            this.Height = 22;
            this.DropDownItemClicked += OnDropDownItemClicked;
        }

        internal virtual void OnDropDownItemClicked(object o, ToolStripItemClickedEventArgs toolStripItemClickedEventArgs)
        {
            ToolStripMenuItem item = toolStripItemClickedEventArgs.ClickedItem as ToolStripMenuItem;
            // Without MultiCheck, items act as radio choices: all are unchecked, then the clicked
            // one is checked; with it, only the clicked item toggles.
            if (!MultiCheck)
            {
                foreach (ToolStripMenuItem eachItem in this.DropDownItems)
                    eachItem.Checked = false;

                item.Checked = true;
            }
            else
                item.Checked = !item.Checked;

            SelectedItem = item;
            if(SelectedItem.Image != null)
                this.Image = SelectedItem.Image;
            else
                this.Text = SelectedItem.Text;

            // For example, an untagged third item yields the boxed int 2.
            Object o1 = SelectedItem.Tag != null ? SelectedItem.Tag : this.DropDownItems.IndexOf(SelectedItem);

            Selectionchanged?.Invoke(this, o1);
        }
    }
}
