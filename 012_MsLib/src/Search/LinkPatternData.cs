namespace MsLib.Search {
    /// <summary>
    /// The link pattern of a cross-link hit as written in result files: "a:b;" per link and
    /// "a;" per unsaturated link, "-" where there is none.
    /// </summary>
    public class LinkPatternData {
        public string InterLinks { get; }
        public string IntraLinks1 { get; }
        public string IntraLinks2 { get; }
        public string UnsaturatedLinks1 { get; }
        public string UnsaturatedLinks2 { get; }

        public LinkPatternData(string interLinks, string intraLinks1, string intraLinks2, string unsaturatedLinks1,
            string unsaturatedLinks2) {
            InterLinks = interLinks;
            IntraLinks1 = intraLinks1;
            IntraLinks2 = intraLinks2;
            UnsaturatedLinks1 = unsaturatedLinks1;
            UnsaturatedLinks2 = unsaturatedLinks2;
        }
    }
}
