using System;
using System.IO;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Mol;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using BaseLibS.Util;
using TensorFlow;

namespace DeepLearningCNTK.Wrapper
{
	/// <summary>
	/// Sequence regression by a recurrent network run in TensorFlow. Sequences are fed as residue codes padded
	/// to the longest training sequence; the graph's "train" operation is run once a minibatch and its
	/// "prediction" output gives the values.
	/// </summary>
	public class RnnTensorflowSequenceRegression : SequenceRegressionMethod
	{
		public override Parameters Parameters => new Parameters(new DoubleParam("Learning rate", 0.001),
			new IntParam("Minibatch size", 64), new IntParam("Epochs", 50));

		public override SequenceRegressionModel Train(string[] seqs, PeptideModificationState[] mods, BaseVector[] meta,
			double[] y, AllModifications allMods, Parameters param, int nthreads, Responder responder)
		{
			var model = new RnnTensorflowSequenceRegressionModel(seqs.Max(s => s.Length));
			var batch = param.GetParam<int>("Minibatch size").Value;
			var rate = new[] {(float) param.GetParam<double>("Learning rate").Value};
			for (var epoch = 0; epoch < param.GetParam<int>("Epochs").Value; epoch++)
			{
				for (var start = 0; start < seqs.Length; start += batch)
				{
					var n = Math.Min(batch, seqs.Length - start);
					model.Session.GetRunner().AddInput(model.Graph["sequence"][0], model.Encode(seqs.Skip(start).Take(n).ToArray()))
						.AddInput(model.Graph["target"][0], y.Skip(start).Take(n).Select(v => (float) v).ToArray())
						.AddInput(model.Graph["learning_rate"][0], rate).Fetch("train").Run();
				}
				responder?.Comment("Epoch " + (epoch + 1));
			}
			return model;
		}
	}

	public class RnnTensorflowSequenceRegressionModel : SequenceRegressionModel
	{
		private int maxLength;
		internal TFGraph Graph { get; private set; } = new TFGraph();
		internal TFSession Session { get; private set; }

		public RnnTensorflowSequenceRegressionModel() { }

		internal RnnTensorflowSequenceRegressionModel(int maxLength)
		{
			this.maxLength = maxLength;
			Session = new TFSession(Graph);
		}

		/// <summary>
		/// Residue codes (1 + index in AminoAcids.SingleLetterAas, 0 for padding), one row per sequence.
		/// </summary>
		internal int[,] Encode(string[] seqs)
		{
			var codes = new int[seqs.Length, maxLength];
			for (var i = 0; i < seqs.Length; i++)
			{
				for (var j = 0; j < Math.Min(maxLength, seqs[i].Length); j++) codes[i, j] = Array.IndexOf(AminoAcids.SingleLetterAas, seqs[i][j]) + 1;
			}
			return codes;
		}

		protected override double PredictValue(string seq, PeptideModificationState mods, BaseVector meta) =>
			((float[]) Session.GetRunner().AddInput(Graph["sequence"][0], Encode(new[] {seq})).Fetch("prediction").Run()[0].GetValue())[0];

		protected override void WriteData(BinaryWriter writer)
		{
			writer.Write(maxLength);
			var graph = Graph.Definition ?? new byte[0];
			writer.Write(graph.Length);
			writer.Write(graph);
		}

		protected override void ReadData(BinaryReader reader)
		{
			maxLength = reader.ReadInt32();
			Graph = new TFGraph();
			Graph.Import(reader.ReadBytes(reader.ReadInt32()));
			Session = new TFSession(Graph);
		}
	}
}
