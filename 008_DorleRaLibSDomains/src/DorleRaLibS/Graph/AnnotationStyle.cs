namespace DorleRaLibS.Graph
{
    /// <summary>
    /// None is member 0, so an unset style is None.
    /// </summary>
    public enum AnnotationStyle { None, Regular, Expert }
}
