using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Mol;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using BaseLibS.Util;
using DeepLearningCNTK.Models;
using SequenceModel = DeepLearningCNTK.Models.SequenceRegression.Model;

namespace DeepLearningCNTK.Wrapper
{
	/// <summary>
	/// Sequence regression by the recurrent network of Models.SequenceRegression, with the layer sizes
	/// that ModelParameters gives for the prediction type. Each extra feature becomes one scalar
	/// metadata input, scaled by its range in the training data.
	/// </summary>
	public class RnnCntkSequenceRegression : SequenceRegressionMethod
	{
		private readonly PredictionType predictionType;

		public RnnCntkSequenceRegression(PredictionType predictionType)
		{
			this.predictionType = predictionType;
		}

		public override Parameters Parameters => new Parameters(new DoubleParam("Validation fraction", 0.1),
			new DoubleParam("Learning rate", 0.5), new IntParam("Minibatch size", 16), new IntParam("Minimum epochs", 10),
			new IntParam("Maximum epochs", 50));

		public override SequenceRegressionModel Train(string[] seqs, PeptideModificationState[] mods, BaseVector[] meta,
			double[] y, AllModifications allMods, Parameters param, int nthreads, Responder responder)
		{
			var modArrays = seqs.Select((s, i) => RnnCntkSequenceRegressionModel.Modifications(s, mods?[i])).ToArray();
			var pairs = new HashSet<Tuple<char, ushort>>();
			for (var i = 0; i < seqs.Length; i++)
			{
				for (var j = 0; j < seqs[i].Length; j++) pairs.Add(Tuple.Create(seqs[i][j], modArrays[i][j]));
			}
			MetaDataInfo[] metaInfos = null;
			double[][][] metaData = null;
			if (meta != null && meta.Length > 0 && meta[0].Length > 0)
			{
				metaInfos = Enumerable.Range(0, meta[0].Length)
					.Select(k => new MetaDataInfo(meta.Min(v => v[k]), meta.Max(v => v[k]))).ToArray();
				metaData = meta.Select(RnnCntkSequenceRegressionModel.MetaData).ToArray();
			}
			var model = new SequenceModel(y.Min(), y.Max(), metaInfos, pairs,
				ModelParameters.GetBestModelParameters(predictionType, metaInfos));
			model.Train(seqs, y, metaData, modArrays, responder == null ? (Action<string>) null : responder.Comment,
				param.GetParam<double>("Validation fraction").Value, param.GetParam<double>("Learning rate").Value,
				param.GetParam<int>("Minibatch size").Value, param.GetParam<int>("Minimum epochs").Value,
				param.GetParam<int>("Maximum epochs").Value, nthreads);
			return new RnnCntkSequenceRegressionModel(model);
		}
	}

	public class RnnCntkSequenceRegressionModel : SequenceRegressionModel
	{
		private SequenceModel model;

		public RnnCntkSequenceRegressionModel() { }

		internal RnnCntkSequenceRegressionModel(SequenceModel model)
		{
			this.model = model;
		}

		/// <summary>
		/// The modification of each residue; unmodified residues and a missing state give
		/// PeptideModificationState.unmodifiedIndex.
		/// </summary>
		internal static ushort[] Modifications(string seq, PeptideModificationState mods) =>
			mods?.Modifications ?? Enumerable.Repeat(PeptideModificationState.unmodifiedIndex, seq.Length).ToArray();

		internal static double[][] MetaData(BaseVector meta) => meta.ToArray().Select(v => new[] {v}).ToArray();

		protected override double PredictValue(string seq, PeptideModificationState mods, BaseVector meta) =>
			model.Predict(new[] {seq}, meta == null ? null : new[] {MetaData(meta)}, new[] {Modifications(seq, mods)})[0];

		/// <summary>
		/// The network is kept in the format of its own file, stored as a length and the bytes.
		/// </summary>
		protected override void WriteData(BinaryWriter writer)
		{
			var tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".model");
			try
			{
				model.Write(tmp);
				var bytes = File.ReadAllBytes(tmp);
				writer.Write(bytes.Length);
				writer.Write(bytes);
			}
			finally
			{
				File.Delete(tmp);
			}
		}

		protected override void ReadData(BinaryReader reader)
		{
			var tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".model");
			try
			{
				File.WriteAllBytes(tmp, reader.ReadBytes(reader.ReadInt32()));
				model = SequenceModel.Read(tmp);
			}
			finally
			{
				File.Delete(tmp);
			}
		}
	}
}
