// Stand-in for the TensorFlow bindings: keeps graphs, inputs and tensors, but has no engine to run a graph.
using System;
using System.Collections.Generic;

namespace TensorFlow
{
	public class TFGraph : IDisposable
	{
		public byte[] Definition { get; private set; }

		public void Import(byte[] graphDef) => Definition = graphDef;

		/// <summary>
		/// Any name yields an operation here; TensorFlowSharp gives null for a name not in the
		/// graph.
		/// </summary>
		public TFOperation this[string name] => new TFOperation(name);

		public void Dispose() { }
	}

	public class TFOperation
	{
		public string Name { get; }

		public TFOperation(string name) => Name = name;

		public TFOutput this[int index] => new TFOutput(this, index);
	}

	public struct TFOutput
	{
		public TFOperation Operation { get; }
		public int Index { get; }

		public TFOutput(TFOperation operation, int index)
		{
			Operation = operation;
			Index = index;
		}
	}

	public class TFTensor
	{
		private readonly Array value;

		public TFTensor(Array value) => this.value = value;

		public static implicit operator TFTensor(Array value) => new TFTensor(value);

		public object GetValue() => value;
	}

	public class TFSession : IDisposable
	{
		public TFGraph Graph { get; }

		public TFSession(TFGraph graph) => Graph = graph;

		public void Dispose() { }

		public Runner GetRunner() => new Runner();

		public class Runner
		{
			private readonly List<(TFOutput, TFTensor)> inputs = new List<(TFOutput, TFTensor)>();
			private readonly List<(string, int)> fetches = new List<(string, int)>();

			public Runner AddInput(TFOutput input, TFTensor value)
			{
				inputs.Add((input, value));
				return this;
			}

			public Runner Fetch(TFOutput output) => Fetch(output.Operation.Name, output.Index);

			public Runner Fetch(string operation, int index = 0)
			{
				fetches.Add((operation, index));
				return this;
			}

			/// <summary>
			/// Always throws here; TensorFlowSharp runs the graph and returns the fetched tensors.
			/// </summary>
			public TFTensor[] Run() =>
				throw new NotSupportedException("TensorFlow is not available on this machine: cannot compute " +
					string.Join(", ", fetches.ConvertAll(f => f.Item1)) + ".");
		}
	}
}
