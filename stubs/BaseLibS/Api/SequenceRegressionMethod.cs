// Stand-in for the sequence-regression plug-in interfaces of BaseLibS: models that predict values from peptide sequences.
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Num.Vector;
using BaseLibS.Util;

namespace BaseLibS.Api
{
    public abstract class SequenceRegressionMethod
    {
        public abstract Parameters Parameters { get; }

        /// <summary><paramref name="meta"/> may be null when there are no extra features.</summary>
        public abstract SequenceRegressionModel Train(string[] seqs, PeptideModificationState[] mods, BaseVector[] meta,
            double[] y, AllModifications allMods, Parameters param, int nthreads, Responder responder);
    }

    public abstract class SequenceRegressionModel : StorableModel
    {
        protected abstract double PredictValue(string seq, PeptideModificationState mods, BaseVector meta);

        /// <summary>The predicted values (one output) for one peptide.</summary>
        public double[] Predict(string seq, PeptideModificationState mods, BaseVector meta) => new[] {PredictValue(seq, mods, meta)};

        /// <summary>Predictions for many peptides; element 0 holds the predicted values in input order.</summary>
        public double[][] Predict(IList<string> seqs, IList<PeptideModificationState> mods, IList<BaseVector> meta) =>
            new[] {Enumerable.Range(0, seqs.Count).Select(i => PredictValue(seqs[i], mods?[i], meta?[i])).ToArray()};
    }
}
