 /*
  * Collects labelled samples (a correct/incorrect flag, a score and a second value) in parallel
  * lists capped at one million entries. They can be counted by label and handed to
  * BayesianInversion2D.
  */
 using System.Collections.Generic;
using BaseLibS.Num;

namespace MsLib.Search;

public class DataCollector
{
    private readonly List<bool> areCorrect = new List<bool>();
    private readonly List<double> scores = new List<double>();
    private readonly List<double> secondDimensions = new List<double>();

    public int Count => areCorrect.Count;

    public void Add(bool isCorrect, double scrore, double l)
    {
        // Samples beyond one million are silently dropped, so Count never exceeds that cap.
        if (areCorrect.Count >=1000000)
        {
            return;
        }
        areCorrect.Add(isCorrect);
        scores.Add(scrore);
        secondDimensions.Add(l);
    }

    /// <summary>
    /// ntrue counts samples flagged correct; nfalse is the rest of the stored samples.
    /// </summary>
    public void GetCounts(out int ntrue, out int nfalse)
    {
        var ndata = areCorrect.Count;
        ntrue = 0;
        for (var i = 0; i < ndata; i++) {
            if (areCorrect[i]) {
                ntrue++;
            }
        }
        nfalse = ndata - ntrue;
    }

    public BayesianInversion2D GetResult(int nthreads, int ndata, double[,] cov, bool debug) {
        // The internal lists are passed directly, together with the caller's ndata and covariance
        // matrix.
        return new BayesianInversion2D(scores, secondDimensions, areCorrect, nthreads, ndata, cov, debug);
    }

    public void Add(DataCollector value)
    {
        // Merges sample by sample through Add, so the cap also applies to merged data.
        for (var i = 0; i < value.areCorrect.Count; i++)
        {
            Add(value.areCorrect[i], value.scores[i], value.secondDimensions[i]);
        }
    }
}
