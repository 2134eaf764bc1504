/*
 * Two Aligner subclasses set up the base aligner for one dimension each: ion mobility or retention
 * time. Each passes its own fixed step constants and 7.5 to the base constructor. Each also maps
 * ExtractedData to three arrays: the MS1 values as elementA, the matched values as target, and the
 * other dimension as aux.
 */
using BaseLibS.Data;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Util;
using BaseLibS.Graph;
using DorleRaLibS.Domains.Peptides.Data;
using System.Linq.Expressions;

namespace DorleRaLibS.Domains.Peptides.Matching {
    public class IonMobilityAligner : Aligner {

        private const double deltaTl = 0.04;
        private const double deltaDeltaTl = 0.004;

        /// <summary>
        /// The argument order is the reverse of RetentionTimeAligner's, so the base constructor
        /// always gets the tolerance of the dimension being aligned first.
        /// </summary>
        public IonMobilityAligner(double deltaRetentionTime, double deltaIonMobility, int nThreads, bool doubleGridCalibration) :
            base(deltaIonMobility, deltaRetentionTime, deltaTl, deltaDeltaTl, 7.5, nThreads, doubleGridCalibration) { }


        protected override void ToAlignmentData(ExtractedData data, out double[] elementA, out double[] target, out double[] aux) {
            elementA = data.Ms1IonMobilities;
            target = data.IonMobilities;
            aux = data.Times;
        }
    }

    public class RetentionTimeAligner : Aligner {

        private const double deltaTl = 4;
        private const double deltaDeltaTl = 0.4;

        public RetentionTimeAligner(double deltaRetentionTime, double deltaIonMobility, int nThreads, bool doubleGridCalibration) :
            base(deltaRetentionTime, deltaIonMobility, deltaTl, deltaDeltaTl, 7.5, nThreads, doubleGridCalibration) { }


        /// <summary>
        /// The aux array here is ion mobility, the dimension that IonMobilityAligner aligns.
        /// </summary>
        protected override void ToAlignmentData(ExtractedData data, out double[] elementA, out double[] target, out double[] aux) {
            elementA = data.Ms1Times;
            target = data.Times;
            aux = data.IonMobilities;
        }
    }
}
