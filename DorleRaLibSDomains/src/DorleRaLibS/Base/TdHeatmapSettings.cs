/*
 * Holds the heatmap's display state: two visibility toggles, a retention-time range, and the
 * selected features and clusters. Each notifying setter raises PropertyChanged only when it gets a
 * different value, so bound views can refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DeconPluginLib;

using DorleRaLibS.Annotations;

namespace DorleRaLibS.Base;

public class TdHeatmapSettings : INotifyPropertyChanged
{
    private bool _showFeatures = true;
    public bool ShowFeatures
    {
        get => _showFeatures;
        set
        {
            if (_showFeatures == value) return;
            _showFeatures = value;
            OnPropertyChanged();
        }
    }

    private bool _showClusters = true;
    public bool ShowClusters
    {
        get => _showClusters;
        set
        {
            if (_showClusters == value) return;
            _showClusters = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// This auto-property raises no change notification, so listeners are not told when it is
    /// replaced.
    /// </summary>
    public (double minRt, double maxRt) ClustersSizes { get; set; }

    private IsotopicCluster[] _selectedTdFeatures;
    public IsotopicCluster[] SelectedTdFeatures
    {
        get => _selectedTdFeatures;
        set
        {
            // The check compares array references. A new array with identical contents still
            // notifies, but changing elements of the current array does not.
            if (_selectedTdFeatures == value) return;
            _selectedTdFeatures = value;
            OnPropertyChanged();
        }
    }

    private MetaCluster[] _selectedTdClusters;
    public MetaCluster[] SelectedTdClusters
    {
        get => _selectedTdClusters;
        set
        {
            if (_selectedTdClusters == value) return;
            _selectedTdClusters = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // The property name comes from CallerMemberName, and nothing is raised when no handler is
        // attached.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
