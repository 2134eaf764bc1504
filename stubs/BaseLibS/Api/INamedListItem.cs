// Stand-in for the outside library's interface of items offered by name in a selectable list.
namespace BaseLibS.Api {
    public interface INamedListItem {
        string Name { get; }
        string Description { get; }
        /// <summary>Position in the list; lower ranks come first.</summary>
        float DisplayRank { get; }
        bool IsActive { get; }
    }
}
