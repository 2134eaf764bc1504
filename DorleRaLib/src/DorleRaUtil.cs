/*
 * Builds the application's main window. It first runs basic file checks, then, in non-public
 * builds and unless noSplash is set, shows a startup dialog that chooses the mode and options.
 * Next it creates a server session proxy, either in-process or as a remoting proxy to a separately
 * started server process. Finally it instantiates the requested main form type by reflection. It
 * returns null when the checks fail or the dialog is cancelled, so callers must handle a null
 * form.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using BaseLibS.Util;
using Utils;
using DorleRaLib.Forms;
using DorleRaLibS.Base;

namespace DorleRaLib
{
    public static class DorleRaUtil
    {

        public static readonly Color partialProcessingColor = Color.PaleGoldenrod;
        public static readonly Color selectedColor = Color.Pink;
        public static readonly Color unselectedColor = Color.PowderBlue;


        /// <summary>
        /// Uses DorleRaMainForm as the main window type.
        /// </summary>
        public static Form GetForm(IWorkflowModel wmodel, IClientModel clientModel, bool noSplash)
        {
            return GetForm(wmodel, clientModel, typeof(DorleRaMainForm), noSplash);
        }


        /// <summary>
        /// mainFormType must have a public constructor taking (IWorkflowModel, IServerSessionProxy,
        /// IClientModel, ApplicationMode, bool); otherwise Activator.CreateInstance throws.
        /// </summary>
        public static Form GetForm(IWorkflowModel wmodel, IClientModel clientModel, Type mainFormType, bool noSplash)
        {
            string msg = FileUtils.BasicChecks();
            if (!string.IsNullOrEmpty(msg))
            {
                MessageBox.Show(msg, Properties.Resources.DorleRaUtil_GetForm_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // These defaults are used whenever the startup dialog is skipped: integrated mode,
            // port 8082, no server shell, not express, map enabled.
            ApplicationMode mode = ApplicationMode.Integrated;
            int portNumber = 8082;
            bool showServerShell = false;
            bool expressVersion = false;
            bool disableMap = false;

            if (!noSplash && !BuildType.publicVersion)
            {
                var startupForm = new Forms.StartupForm {Icon = clientModel.GetIcon()};
                if (startupForm.ShowDialog() == DialogResult.OK)
                {
                    mode = startupForm.Mode;
                    portNumber = startupForm.PortNumber;
                    showServerShell = startupForm.ShowServerShell;
                    expressVersion = startupForm.ExpressVersion;
                    disableMap = startupForm.DisableMap;
                }
                else
                {
                    // Cancelling the startup dialog aborts startup with a null form.
                    return null;
                }
            }

            IServerSessionProxy server;
            switch (mode)
            {
                case ApplicationMode.Integrated:
                    server = new ServerSessionProxy();
                    server.Init(wmodel, expressVersion);
                    break;
                case ApplicationMode.Standalone:
                    DorleRaUtils.StartServerProcess(portNumber, showServerShell);
                    // A fixed 200 ms pause follows process start. Activator.GetObject only builds
                    // a proxy without contacting the server, so a server that is not yet listening
                    // shows up as a failure in the Init call below.
                    Thread.Sleep(200);
                    server = (IServerSessionProxy)Activator.GetObject(typeof(ServerSessionProxy), "tcp://localhost:" + portNumber + "/DorleRaServer");
                    server.Init(wmodel, expressVersion);
                    break;
                case ApplicationMode.Client:
                    // Client mode is accepted by the switch but throws here.
                    throw new NotImplementedException();
                default:
                    throw new Exception("Never get here.");
            }

            Form mainForm =
                (Form)Activator.CreateInstance(mainFormType, wmodel, server, clientModel, mode, disableMap);
            mainForm.Icon = clientModel.GetIcon();

            return mainForm;
        }
    }
}
