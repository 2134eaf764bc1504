/*
 * Six crosslink product kinds, ranging from single protein to combined mono- and loop-linked.
 */
namespace DorleRaLibS.Domains.Peptides.Table
{
    internal enum CrosslinkProductType
    {
        SingleProtein, InterProXL, IntraProXL, Monolinked, Looplinked, Monolinked_Looplinked
    }
}
