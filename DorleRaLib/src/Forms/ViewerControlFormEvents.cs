using System;
using System.Collections.Generic;
using DorleRaLibS.Base;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// Hands the main window's viewer events on to the viewer: the raw files to load and the
    /// request to clear the viewer.
    /// </summary>
    public abstract class ViewerControlForm : ViewerControlFormBase
    {
        public event EventHandler<IList<string>> RawFilesLoading;
        public event EventHandler DoClearViewer;

        protected ViewerControlForm(IDorleRaMainForm mainWindow, IWorkflowModel wmodel, IClientModel cmodel,
            IServerSessionProxy serverSession, bool disableMap)
            : base(mainWindow, wmodel, cmodel, serverSession, disableMap)
        {
            mainWindow.LoadRawFiles += (sender, files) => RawFilesLoading?.Invoke(this, files);
            mainWindow.ClearViewer += (sender, files) => DoClearViewer?.Invoke(this, EventArgs.Empty);
        }
    }
}
