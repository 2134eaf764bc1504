// Stand-in for the outside library's choice of grid lines in a plot.
namespace BaseLibS.Graph.Base {
    public enum GridType {
        /// <summary>No grid lines.</summary>
        None,
        /// <summary>Lines at major and minor tics.</summary>
        Full,
        /// <summary>Lines at major tics only.</summary>
        Grid,
        Invisible = None,
        Both = Full
    }
}
