namespace MsLib.Search.Score {
    /// <summary>Fragment series kinds, passed as int where a series is chosen.</summary>
    public enum FragSer {
        b,
        bMinusH2O,
        y,
        yMinusH2O
    }
}
