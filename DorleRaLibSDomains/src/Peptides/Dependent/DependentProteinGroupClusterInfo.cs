namespace DorleRaLibS.Domains.Peptides.Dependent
{
    /// <summary>How many dependent peptides of one mass cluster a protein group holds.</summary>
    public class DependentProteinGroupClusterInfo
    {
        public int Count { get; private set; }

        public void Add()
        {
            Count++;
        }
    }
}
