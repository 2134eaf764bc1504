/*
 * Collects (score, length) pairs, up to a cap of ten million, and returns their covariance from
 * NumUtils.CalcCovariance.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Num;

namespace MsLib.Search;

public class CovarianceCollector
{
    private readonly List<double> scores = new List<double>();
    private readonly List<double> seqLen = new List<double>();

    public int Count => scores.Count;

    public void Add(double s, double l)
    {
        // Once the cap is reached, further pairs are silently dropped, including pairs merged in
        // from another collector.
        if (scores.Count >=10000000)
        {
            return;
        }
        scores.Add(s);
        seqLen.Add(l);
    }

    public double[,] GetCovariance()
    {
        // Builds a Count × 2 matrix with scores in column 0 and lengths in column 1.
        var array = new double[scores.Count,2];
        for (var i = 0; i < scores.Count; i++)
        {
            array[i, 0] = scores[i];
            array[i, 1] = seqLen[i];
        }

        return NumUtils.CalcCovariance(array);
    }

    public void Add(CovarianceCollector c)
    {
        for (var i = 0; i < c.scores.Count; i++)
        {
            Add(c.scores[i], c.seqLen[i]);
        }
    }
}
