namespace DorleRaLibS.Graph
{
    /// <summary>
    /// Line is member 0, which makes it the default plot style.
    /// </summary>
    public enum SpectrumPlotStyle { Line, Sticks, LinesPoints,
        // The viewer's names for the same styles.
        Lines = Line, LinesAndPoints = LinesPoints, LinePoint = LinesPoints }
}
