/*
 * Declares what the main window offers the rest of the program: title, cursor and enable state,
 * tab selection, group add and remove, a main panel that takes controls, start and stop hooks, and
 * events for viewer actions. FormData links it to IMainFormData, whose MainForm property points
 * back to the window. Work can be passed in as an Action through DispatcherInvoke.
 */
using System;
using System.Windows.Forms;
using BaseLibS.Param;
using DorleRaLibS.Base;

namespace DorleRaLib.Forms
{
    public interface IDorleRaMainForm
    {
        void SetTitle();
        void SetWaitCursor();
        void SetDefaultCursor();
        void SetChanged(bool changed);
        IMainFormData FormData { get; }
        void DispatcherInvoke(Action a);
        void EnableChecked();
        void SetProgressBar(bool b);
        void DisableForm();
        void EnableForm();
        /// <summary>
        /// Tab positions are plain ints, which match the tab index properties stored in
        /// IMainFormData.
        /// </summary>
        void SetSelectedTab(int ind);
        int GetSelectedTab();
        void SetRibbonIsEnabled(bool value);
        void ClearMainPanel();
        void AddToMainPanel(Control p);
        void PartialProcessingInit(Control p);
        void PartialProcessingCleanup();
        void SelectTab();
        void RemoveGroup(int oldGind);
        void RemoveAllGroups();
        void AddGroup(int gind, Parameters gp);
        void GetResultsWindowBack();
        void AddOnStartFunction();
        void AddOnStopFunction();
        void StopProcess();
        event EventHandler<Control> ResultsWindowBack;
        event EventHandler ChangeOrientation;
        event EventHandler<Control> SplitWindow;
        event EventHandler<string[]> LoadRawFiles;
        event EventHandler<string[]> ClearViewer;
        event EventHandler<bool> ViewerTabSelected;
        event EventHandler ResetViewerLayout;
        void InvokeClearViewer();
    }
}
