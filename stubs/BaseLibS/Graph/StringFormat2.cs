// Stand-in for the outside library's text layout options.
namespace BaseLibS.Graph {
    public enum StringAlignment2 {
        Near,
        Center,
        Far
    }

    public class StringFormat2 {
        public StringAlignment2 Alignment { get; set; }
        public StringAlignment2 LineAlignment { get; set; }
    }

    public enum SmoothingMode2 {
        Default,
        None,
        AntiAlias
    }
}
