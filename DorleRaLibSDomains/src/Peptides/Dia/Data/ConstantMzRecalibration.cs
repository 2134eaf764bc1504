/*
 * Applies one fixed ppm shift to every m/z, whatever the retention time, intensity or mobility:
 * 1000 with deltaPpm 10 gives 1000·(1 − 0.00001) = 999.99.
 */
using System;

namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
    [Serializable]
    public class ConstantMzRecalibration : IDiaMzRecalibrationData
    {
        private readonly double deltaPpm;

        public ConstantMzRecalibration(double deltaPpm) {
            this.deltaPpm = deltaPpm;
        }

        public double Recalibrate(double mz, int rtIndex, double intensity, int ionMobIndex) {
            return mz * (1 - deltaPpm * 1e-6);
        }
    }
}
