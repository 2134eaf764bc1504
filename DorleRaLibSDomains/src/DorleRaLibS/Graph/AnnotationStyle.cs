namespace DorleRaLibS.Graph
{
    /// <summary>
    /// None is member 0, so an unset style is None.
    /// </summary>
    public enum AnnotationStyle { None, Regular, Expert,
        // The spectrum viewer's names for the same styles.
        Simple = Regular, Additional = Expert }
}
