/*
 * Applies a chain of ppm corrections to a measured m/z. A per-scan offset and an m/z-dependent
 * spline always apply. An intensity-dependent and a mobility-dependent correction apply only when
 * their interpolators are present. Each step works on the m/z already corrected by the steps
 * before it.
 */
using System;
using BaseLibS.Num;

namespace DorleRaLibS.Domains.Peptides.Dia.Data {
[Serializable]
public class NonlinearMzRecalibration : IDiaMzRecalibrationData {
    private readonly double[] scanDependentCalibration;
    private readonly CubicSpline mzDependentCalibration;
    private readonly LinearInterpolator intensDependentCalibration, mobDependentCalibration;
    private readonly int imsStep;

    public NonlinearMzRecalibration(CubicSpline mzDependentCalibration, double[] scanDependentCalibration,
                                    LinearInterpolator intensDependentCalibration,
                                    LinearInterpolator mobDependentCalibration,
                                    int imsStep) {
        this.mzDependentCalibration = mzDependentCalibration;
        this.scanDependentCalibration = scanDependentCalibration;
        this.intensDependentCalibration = intensDependentCalibration;
        this.mobDependentCalibration = mobDependentCalibration;
        this.imsStep = imsStep;
    }

    public double Recalibrate(double mz, int reIndex, double intensity, int ionMobIndex) {
        // Subtracts scanDependentCalibration[reIndex] ppm, so 5 ppm at m/z 1000 gives 999.995.
        // reIndex must lie within the array.
        mz -= mz * scanDependentCalibration[reIndex]*1e-6;
        // The spline is evaluated at the scan-corrected m/z, not the raw input.
        mz *= 1 + 1e-6 * mzDependentCalibration.Interpolate(mz);
        if (intensDependentCalibration != null) {
            // The correction is looked up at 1/ln(intensity); for example, intensity e^10 looks up
            // 0.1.
            double a = 1 / Math.Log(intensity);
            mz *= 1 - 1e-6* intensDependentCalibration.Get(a);
        }
        if (mobDependentCalibration != null) {
            // The mobility correction is looked up at ionMobIndex scaled by imsStep.
            mz *= 1 + 1e-6 * mobDependentCalibration.Get(ionMobIndex * imsStep);
        }
        return mz;

    }
}
}
