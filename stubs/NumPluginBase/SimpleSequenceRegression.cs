// Stand-in for NumPluginBase.SimpleSequenceRegression: turns peptides into word-count features for a vector regression.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using BaseLibS.Util;

namespace NumPluginBase
{
    public class SimpleSequenceRegression : SequenceRegressionMethod
    {
        private readonly RegressionMethod method;

        public SimpleSequenceRegression(RegressionMethod method) => this.method = method;

        /// <summary>"Word length" and "Terminal length" followed by the parameters of the vector regression.</summary>
        public override Parameters Parameters =>
            new Parameters(new Parameter[] {new IntParam("Word length", 2), new IntParam("Terminal length", 2)}
                .Concat(method.Parameters.GetAllParameters()).ToArray());

        public override SequenceRegressionModel Train(string[] seqs, PeptideModificationState[] mods, BaseVector[] meta,
            double[] y, AllModifications allMods, Parameters param, int nthreads, Responder responder)
        {
            var model = new SimpleSequenceRegressionModel(param.GetParam<int>("Word length").Value,
                param.GetParam<int>("Terminal length").Value, allMods?.Modifications.Select(m => m.Index).ToArray() ?? new ushort[0]);
            BaseVector[] x = seqs.Select((s, i) => model.Features(s, mods?[i], meta?[i])).ToArray();
            responder?.Comment("Training " + method.GetType().Name + " on " + x.Length + " peptides");
            model.Model = method.Train(x, y, param, nthreads);
            return model;
        }
    }

    public class SimpleSequenceRegressionModel : SequenceRegressionModel
    {
        private const string aas = "ACDEFGHIKLMNPQRSTVWY";
        private int wordLength, termLength;
        private ushort[] modIndices;
        internal RegressionModel Model;

        public SimpleSequenceRegressionModel() { }

        internal SimpleSequenceRegressionModel(int wordLength, int termLength, ushort[] modIndices)
        {
            this.wordLength = wordLength;
            this.termLength = termLength;
            this.modIndices = modIndices;
        }

        /// <summary>Counts of every amino-acid word, one-hot residues at both termini, length, modification
        /// counts and the extra features.</summary>
        internal BaseVector Features(string seq, PeptideModificationState mods, BaseVector meta)
        {
            var f = new List<double>();
            int nwords = (int) System.Math.Pow(aas.Length, wordLength);
            var counts = new double[nwords];
            for (int i = 0; i + wordLength <= seq.Length; i++)
            {
                int code = 0;
                for (int j = 0; j < wordLength && code >= 0; j++)
                {
                    int a = aas.IndexOf(seq[i + j]);
                    code = a < 0 ? -1 : code * aas.Length + a;
                }
                if (code >= 0) counts[code]++;
            }
            f.AddRange(counts);
            for (int i = 0; i < termLength; i++)
            {
                f.AddRange(OneHot(i < seq.Length ? seq[i] : ' '));
                f.AddRange(OneHot(i < seq.Length ? seq[seq.Length - 1 - i] : ' '));
            }
            f.Add(seq.Length);
            ushort[] present = mods?.GetAllModifications() ?? new ushort[0];
            f.AddRange(modIndices.Select(m => (double) present.Count(x => x == m)));
            if (meta != null) f.AddRange(meta.ToArray());
            return new DoubleArrayVector(f);
        }

        private static double[] OneHot(char c)
        {
            var r = new double[aas.Length];
            int a = aas.IndexOf(c);
            if (a >= 0) r[a] = 1;
            return r;
        }

        protected override double PredictValue(string seq, PeptideModificationState mods, BaseVector meta) =>
            Model.Predict(Features(seq, mods, meta));

        protected override void WriteData(BinaryWriter w)
        {
            w.Write(wordLength);
            w.Write(termLength);
            w.Write(modIndices.Length);
            foreach (ushort m in modIndices) w.Write(m);
            Model.Write(w);
        }

        protected override void ReadData(BinaryReader r)
        {
            wordLength = r.ReadInt32();
            termLength = r.ReadInt32();
            modIndices = Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadUInt16()).ToArray();
            Model = ReadModel<RegressionModel>(r);
        }
    }
}
