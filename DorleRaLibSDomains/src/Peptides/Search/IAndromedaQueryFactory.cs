/*
 * Builds an AndromedaQuery subtype from one text line and the fixedMods names.
 */
using MsLib.Search;

namespace DorleRaLibS.Domains.Peptides.Search
{
    public interface IAndromedaQueryFactory<T>
        where T : AndromedaQuery
    {
        T Create(string line, string[] fixedMods);
    }
}
