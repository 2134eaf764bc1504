/*
 * Abstract user control that stores the main window, workflow model, client model and server
 * session passed in by subclasses, in internal fields they can use.
 */
using System;
using System.Windows.Forms;
using DorleRaLibS.Base;

namespace DorleRaLib.Forms
{
    public abstract class ViewerControlFormBase : UserControl
    {
        public string CurrentFilename { get; set; }

        internal IServerSessionProxy ServerSession;
        internal IWorkflowModel Wmodel;
        internal IClientModel Cmodel;
        internal IDorleRaMainForm MainWindow;

        protected ViewerControlFormBase(IDorleRaMainForm mainWindow, IWorkflowModel wmodel, IClientModel cmodel,
            IServerSessionProxy serverSession, bool disableMap)
        {
            ServerSession = serverSession;
            Wmodel = wmodel;
            Cmodel = cmodel;
            MainWindow = mainWindow;
        }

        /// <summary>
        /// A public delegate field rather than an event, so outside code can replace or invoke it
        /// directly.
        /// </summary>
        public EventHandler<Control> WindowSplitted;
    }
}
