// Stand-in for the outside library's axis settings. Callers use several spellings of the same value; each
// spelling is listed as an equal value.
namespace BaseLibS.Graph.Axis {
    /// <summary>The side of the plot the axis stands on.</summary>
    public enum AxisPositioning {
        Top,
        Bottom,
        Left,
        Right,
        Below = Bottom,
        bottom = Bottom,
        left = Left
    }

    /// <summary>What an axis shows and how the mouse may change its zoom.</summary>
    public enum AxisZoomType {
        /// <summary>Shows the zoomed range; the mouse does not change it.</summary>
        Numbers,
        /// <summary>Shows the total range with the zoomed part marked; a range dragged on it becomes the zoom.</summary>
        ContinuousView,
        /// <summary>Shows the zoomed range; a range dragged inside it becomes the zoom.</summary>
        Selectable,
        /// <summary>Shows the zoomed range; dragging moves it.</summary>
        Draggable,
        /// <summary>Selecting or moving, as the axis' MouseMode says.</summary>
        Both,
        None = ContinuousView,
        notSpecified = ContinuousView,
        Min = ContinuousView,
        Max = Selectable,
        horizontal = Selectable
    }

    /// <summary>What a drag on an axis of AxisZoomType.Both does.</summary>
    public enum AxisMouseMode {
        Zoom,
        Move
    }
}
