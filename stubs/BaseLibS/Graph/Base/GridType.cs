// Stand-in for the outside library's choice of grid lines in a plot.
namespace BaseLibS.Graph.Base {
    public enum GridType {
        /// <summary>No grid lines.</summary>
        None,
        /// <summary>Lines at major and minor tics.</summary>
        Full,
        /// <summary>The names other callers give to the same choices.</summary>
        Invisible = None, Grid = Full, Both = Full
    }
}
