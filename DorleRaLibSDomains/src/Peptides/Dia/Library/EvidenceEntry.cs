/*
 * Abstract base for one piece of library evidence, holding retention times, intensity and attached
 * MS/MS entries. Subclasses supply binary writing and cloning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MsLib.Data.Evidence;

namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    [Serializable]
    public abstract class EvidenceEntry
    {
        /// <summary>
        /// Internal so cluster code can scan every entry's MS/MS entries for the best score.
        /// </summary>
        internal List<MsmsEntry> msmsEntries = new List<MsmsEntry>();

        public abstract void Write(BinaryWriter writer);
        public abstract EvidenceEntry Clone();

        public EvidenceEnum EvidenceType 
        {
            get; 
            set;
        }        

        public float RetentionTime { get; set; }
        public float CalibratedRetentionTime { get; set; }
        public float CalibratedRetentionTimeMin { get; set; }
        public float CalibratedRetentionTimeMax { get; set; }
        public float Intensity { get; set; }

        public void Add(MsmsEntry me)
        {
            this.msmsEntries.Add(me);
        }

        /// <summary>
        /// Collapses the calibrated window to one point, so later overlap tests on this entry use
        /// exactly rt.
        /// </summary>
        public void SetRt(float rt)
        {
            this.RetentionTime = rt;
            this.CalibratedRetentionTime = rt;
            this.CalibratedRetentionTimeMin = rt;
            this.CalibratedRetentionTimeMax = rt;
        }
    }
}
