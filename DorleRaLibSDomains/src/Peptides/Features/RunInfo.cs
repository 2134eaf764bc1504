using System.IO;

namespace DorleRaLibS.Domains.Peptides.Features
{
    ///<summary>
    /// Meta information about an MS run.
    ///</summary>
    public class RunInfo
    {
        ///<summary>
        /// Numer of the DIA raw file of this run, if not DIA set to -1.
        ///</summary>
        public readonly int numDia;

        ///<summary>
        /// Not used anymore.
        ///</summary>
        public readonly int numSlices;
        
        ///<summary>
        /// RunInfo constructor.
        ///</summary>
        public RunInfo(int numDia, int numSlices)
        {
            // numDia is -1 for a run that is not DIA.
            this.numDia = numDia;
            this.numSlices = numSlices;
        }

        ///<summary>
        /// Reconstruct RunInfo from file.
        ///</summary>
        ///<param name="reader"> binary reader</param>
        public RunInfo(BinaryReader reader)
        {
            // Fields are read in the order Write emits them: numDia, then numSlices.
            numDia = reader.ReadInt32();
            numSlices = reader.ReadInt32();
        }

        ///<summary>
        /// Writes the information to a binary file.
        ///</summary>
        ///<param name="writer"> binary writer</param>
        public void Write(BinaryWriter writer)
        {
            writer.Write(numDia);
            writer.Write(numSlices);
        }
    }
}
