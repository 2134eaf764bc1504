using System.Linq;

namespace MsLib.Search {
    /// <summary>
    /// The link pattern of a cross-link hit as written in result files: "a:b;" per link and
    /// "a;" per unsaturated link, "-" where there is none.
    /// </summary>
    public class LinkPatternData {
        public string InterLinks { get; private set; }
        public string IntraLinks1 { get; private set; }
        public string IntraLinks2 { get; private set; }
        public string UnsaturatedLinks1 { get; private set; }
        public string UnsaturatedLinks2 { get; private set; }

        public LinkPatternData(string interLinks, string intraLinks1, string intraLinks2, string unsaturatedLinks1,
            string unsaturatedLinks2) {
            InterLinks = interLinks;
            IntraLinks1 = intraLinks1;
            IntraLinks2 = intraLinks2;
            UnsaturatedLinks1 = unsaturatedLinks1;
            UnsaturatedLinks2 = unsaturatedLinks2;
        }

        /// <summary>The five columns, tab-separated in the order of the result files.</summary>
        public override string ToString() => string.Join("\t", InterLinks, IntraLinks1, IntraLinks2, UnsaturatedLinks1, UnsaturatedLinks2);

        /// <summary>
        /// Follows a swap of the two peptides: the per-peptide columns trade places and each
        /// inter link "a:b;" becomes "b:a;".
        /// </summary>
        public void Update() {
            (IntraLinks1, IntraLinks2) = (IntraLinks2, IntraLinks1);
            (UnsaturatedLinks1, UnsaturatedLinks2) = (UnsaturatedLinks2, UnsaturatedLinks1);
            if (InterLinks != null && InterLinks.Contains(';')) {
                InterLinks = string.Concat(InterLinks.Split(';').Where(l => l.Length > 0)
                    .Select(l => string.Join(":", l.Split(':').Reverse()) + ";"));
            }
        }
    }
}
