/*
 * Declares the raw file selection that several viewer settings interfaces inherit: the file index
 * or name, paths, polarity, top-down mode and a layer name, all with change notification.
 */
using System.ComponentModel;

namespace DorleRaLib.Forms
{
    public interface IRawFileSettings : INotifyPropertyChanged
    {
        int SelectedFileIndex { get; set; }
        string SelectedFileName { get; set; }
        /// <summary>
        /// RawFileNames has no setter while RawFilePaths has one, so callers can assign paths but
        /// not names.
        /// </summary>
        string[] RawFileNames { get; }
        string[] RawFilePaths { get; set; }
        bool TopDown { get; set; }
        string SelectedRawFileLayer { get; set; }
        bool Positive { get; set; }
    }
    public enum ShowMsmsFromSite { None, BestIdentified, BestLocalized}
}
