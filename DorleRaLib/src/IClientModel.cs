/*
 * Lets a client plug its own parts into the viewer: the MS2 viewer, the right-side panel, the
 * config tab, the icon and the tools menu entries. The out parameters return callbacks and extra
 * controls that the caller keeps and invokes later.
 */
namespace DorleRaLib
{
    public interface IClientModel
    {
        System.Windows.Forms.Control CreateMs2Viewer(Forms.ViewerControl viewerControl, out System.Action invalidateMs2Data,
            out System.Action<string, bool> exportSpectrumImage);

        System.Windows.Forms.Control CreateRightSideOld(Forms.ViewerControl viewerControl, out System.Action<string> loadCombinedFolder, out System.Action clearTables,
            out System.Action enable, out System.Windows.Forms.Control lowerPanel, out System.Action<string, int[]> selectMs2);

        System.Windows.Forms.TabPage CreateConfig(out System.Windows.Forms.Control configPanel, Forms.IDorleRaMainForm window);
        System.Drawing.Icon GetIcon();
        string[] GetToolsHeaders();
        System.Action[] GetToolsActions();
        System.Type ViewerControlType { get; }
    }
}
