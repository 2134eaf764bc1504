namespace MsLib.Search.Crosslink;

public class AndromedaAnnotation {
    internal int Index { get; }
    internal AndromedaAnnotationType Type { get; }
    internal bool IsNtermini { get; }

    public AndromedaAnnotation(string annotation) {
        // Only a "b" or "a" prefix, whose ion holds the N-terminus, sets this flag. A "y" prefix
        // or any unrecognised prefix leaves it false, and an unrecognised one also leaves Type at
        // its default.
        IsNtermini = false;
        if (annotation.StartsWith("y")) {
            Type = AndromedaAnnotationType.Y;
        } else if (annotation.StartsWith("b")) {
            Type = AndromedaAnnotationType.B;
            IsNtermini = true;
        } else if (annotation.StartsWith("a")) {
            Type = AndromedaAnnotationType.A;
            IsNtermini = true;
        }
        // Everything after the first character must be an integer, e.g. "y12" gives 12. Other
        // suffixes throw.
        Index = int.Parse(annotation.Substring(1));
    }
}
