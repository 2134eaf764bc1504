/*
 * Turns a stream of mass errors into summary values: AddMassError adds up absolute errors and
 * squared errors in ppm and mDa, and Finish then turns those sums into mean absolute errors and
 * root-mean-square errors.
 */
using System;

namespace DorleRaLibS.Domains.Peptides.Table
{
    public class EvidenceTableDerivedInfo
    {
        /// <summary>
        /// Number of errors added so far; Finish divides every sum by it.
        /// </summary>
        private long count;

        public double AbsoluteMassDeviationPpm { get; private set; }
        public double MassStandardDeviationPpm { get; private set; }
        public double AbsoluteMassDeviationMda { get; private set; }
        public double MassStandardDeviationMda { get; private set; }

        public void AddMassError(double errPpm, double errMda)
        {
            AbsoluteMassDeviationPpm += Math.Abs(errPpm);
            MassStandardDeviationPpm += errPpm*errPpm;
            AbsoluteMassDeviationMda += Math.Abs(errMda);
            MassStandardDeviationMda += errMda * errMda;
            count++;
        }

        /// <summary>
        /// Call once, after the last AddMassError, because a second call divides again. With no
        /// errors the properties stay 0. Example: ppm errors 3 and -1 give a mean absolute error of
        /// 2 and sqrt((9+1)/2) ≈ 2.236, with no mean subtracted.
        /// </summary>
        public void Finish()
        {
            if (count > 0)
            {
                AbsoluteMassDeviationPpm /= count;
                MassStandardDeviationPpm /= count;
                MassStandardDeviationPpm = Math.Sqrt(MassStandardDeviationPpm);
                AbsoluteMassDeviationMda /= count;
                MassStandardDeviationMda /= count;
                MassStandardDeviationMda = Math.Sqrt(MassStandardDeviationMda);
            }
        }
    }
}
