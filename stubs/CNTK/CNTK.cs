// Stand-in for the CNTK engine: builds graphs with their shapes and keeps data and settings, but computes nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CNTK
{
	public enum DataType { Float, Double }

	public enum DeviceKind { CPU, GPU }

	public class DeviceDescriptor
	{
		public DeviceKind Type { get; }
		public int Id { get; }

		private DeviceDescriptor(DeviceKind type, int id)
		{
			Type = type;
			Id = id;
		}

		public static DeviceDescriptor CPUDevice { get; } = new DeviceDescriptor(DeviceKind.CPU, 0);
		public static DeviceDescriptor GPUDevice(int id) => new DeviceDescriptor(DeviceKind.GPU, id);
	}

	public class NDShape
	{
		public const int InferredDimension = -1;
		public IList<int> Dimensions { get; }

		public NDShape(params int[] dimensions) => Dimensions = dimensions;

		public static NDShape CreateNDShape(IEnumerable<int> dimensions) => new NDShape(dimensions.ToArray());
		public static implicit operator NDShape(int[] dimensions) => new NDShape(dimensions);

		public int this[int axis] => Dimensions[axis];
		public int Rank => Dimensions.Count;
		public int TotalSize => Dimensions.Aggregate(1, (a, b) => a * b);
	}

	public class Axis
	{
		public string Name { get; }
		public int StaticAxisIndex { get; }

		public Axis(int staticAxisIndex)
		{
			StaticAxisIndex = staticAxisIndex;
			Name = "staticAxis_" + staticAxisIndex;
		}

		private Axis(string name) => Name = name;

		public static Axis DefaultDynamicAxis() => new Axis("defaultDynamicAxis");
		public static Axis DefaultBatchAxis() => new Axis("defaultBatchAxis");
	}

	/// <summary>
	/// An initializer description: its kind and settings.
	/// </summary>
	public class CNTKDictionary : Dictionary<string, object> { }

	public class VariableVector : List<Variable> { }

	public class Variable
	{
		public NDShape Shape { get; internal set; }
		public DataType DataType { get; }
		public string Name { get; }
		public IList<Axis> DynamicAxes { get; internal set; }
		public bool IsSparse { get; }
		public bool IsPlaceholder { get; }
		internal Function Owner;

		internal Variable(NDShape shape, DataType dataType, string name, IList<Axis> dynamicAxes, bool isSparse = false, bool isPlaceholder = false)
		{
			Shape = shape;
			DataType = dataType;
			Name = name ?? "";
			DynamicAxes = dynamicAxes ?? new List<Axis>();
			IsSparse = isSparse;
			IsPlaceholder = isPlaceholder;
		}

		public static Variable InputVariable(NDShape shape, DataType dataType, string name, IList<Axis> dynamicAxes, bool isSparse) =>
			new Variable(shape, dataType, name, dynamicAxes, isSparse);

		public static Variable PlaceholderVariable(NDShape shape, IList<Axis> dynamicAxes) =>
			new Variable(shape, DataType.Double, "", dynamicAxes, false, true);

		public static implicit operator Function(Variable v) => v.Owner ?? new Function("Combine", v);

		public static Function operator +(Variable a, Variable b) => CNTKLib.Plus(a, b);
		public static Function operator *(Variable a, Variable b) => CNTKLib.Times(a, b);
	}

	public class Parameter : Variable, IDisposable
	{
		public object Initializer { get; }

		public Parameter(NDShape shape, DataType dataType, CNTKDictionary initializer, DeviceDescriptor device, string name = "")
			: base(shape, dataType, name, null) => Initializer = initializer;

		public Parameter(NDShape shape, DataType dataType, double initValue, DeviceDescriptor device, string name = "")
			: base(shape, dataType, name, null) => Initializer = initValue;

		public Parameter(NDShape shape, float initValue, DeviceDescriptor device, string name = "")
			: base(shape, DataType.Float, name, null) => Initializer = initValue;

		public Parameter(NDShape shape, double initValue, DeviceDescriptor device, string name = "")
			: base(shape, DataType.Double, name, null) => Initializer = initValue;

		public static Function operator +(Parameter a, Function b) => CNTKLib.Plus(a, b);
		public static Function operator *(Parameter a, Function b) => CNTKLib.Times(a, b);
		public static Function operator *(Parameter a, Variable b) => CNTKLib.Times(a, b);

		public void Dispose() { }
	}

	public class Constant : Variable
	{
		public double Value { get; }

		private Constant(DataType dataType, double value) : base(new NDShape(), dataType, "", null) => Value = value;

		public static Constant Scalar(double value, DeviceDescriptor device) => new Constant(DataType.Double, value);
		public static Constant Scalar(float value, DeviceDescriptor device) => new Constant(DataType.Float, value);
		public static Constant Scalar(DataType dataType, double value) => new Constant(dataType, value);

		public static Function operator +(Constant a, Function b) => CNTKLib.Plus(a, b);
	}

	/// <summary>
	/// A node of the graph: an operation over its inputs with one output, whose shape follows from
	/// the inputs.
	/// </summary>
	public class Function : IDisposable
	{
		public string OpName { get; }
		public List<Variable> Inputs { get; }
		public Variable Output { get; }
		public string Name => Output.Name;
		public NDShape Shape => Output.Shape;
		public DataType DataType => Output.DataType;

		internal Function(string opName, Variable leaf)
		{
			OpName = opName;
			Inputs = new List<Variable> {leaf};
			Output = leaf;
		}

		internal Function(string opName, NDShape shape, IList<Axis> dynamicAxes, string name, params Variable[] inputs)
		{
			OpName = opName;
			Inputs = inputs.ToList();
			Output = new Variable(shape, inputs[0].DataType, name, dynamicAxes) {Owner = this};
		}

		public static implicit operator Variable(Function f) => f.Output;

		// The operand pairs the callers write are given exactly, since conversions run both ways
		// between Function and Variable.
		public static Function operator +(Function a, Function b) => CNTKLib.Plus(a, b);
		public static Function operator +(Variable a, Function b) => CNTKLib.Plus(a, b);
		public static Function operator *(Function a, Function b) => CNTKLib.Times(a, b);
		public static Function operator *(Variable a, Function b) => CNTKLib.Times(a, b);

		public static Function Alias(Variable operand, string name = "") =>
			new Function("Alias", operand.Shape, operand.DynamicAxes, name, operand);

		/// <summary>
		/// All nodes reachable from this one, each once.
		/// </summary>
		private IEnumerable<Function> Graph()
		{
			var seen = new HashSet<Function>();
			var stack = new Stack<Function>(new[] {this});
			while (stack.Count > 0)
			{
				var f = stack.Pop();
				if (!seen.Add(f)) continue;
				yield return f;
				for (var i = f.Inputs.Count - 1; i >= 0; i--)
				{
					if (f.Inputs[i].Owner != null) stack.Push(f.Inputs[i].Owner);
				}
			}
		}

		private IEnumerable<Variable> Leaves() => Graph().SelectMany(f => f.Inputs).Where(v => v.Owner == null).Distinct();

		/// <summary>
		/// The input variables the graph needs to be fed, in the order they are reached.
		/// </summary>
		public IList<Variable> Arguments => Leaves().Where(v => !(v is Parameter) && !(v is Constant)).ToList();

		public IList<Parameter> Parameters() => Leaves().OfType<Parameter>().ToList();

		public Function ReplacePlaceholders(IDictionary<Variable, Variable> placeholderReplacements)
		{
			foreach (var f in Graph().ToList())
			{
				for (var i = 0; i < f.Inputs.Count; i++)
				{
					if (placeholderReplacements.TryGetValue(f.Inputs[i], out var v)) f.Inputs[i] = v;
				}
			}
			return this;
		}

		/// <summary>
		/// Evaluation always throws NotSupportedException in this stub, whereas CNTK computes the
		/// outputs for the bound arguments on the device.
		/// </summary>
		public void Evaluate(IDictionary<Variable, Value> arguments, IDictionary<Variable, Value> outputs,
			bool createPersistentOutputValues, DeviceDescriptor device) => throw CNTKLib.NotAvailable("evaluate a network");

		/// <summary>
		/// This always throws here, while CNTK returns the model serialized to bytes.
		/// </summary>
		public byte[] Save() => throw CNTKLib.NotAvailable("save a network");

		/// <summary>
		/// This always throws here, while CNTK rebuilds a Function from the model bytes.
		/// </summary>
		public static Function Load(byte[] modelBuffer, DeviceDescriptor device) => throw CNTKLib.NotAvailable("load a network");

		public void Dispose() { }
	}

	public static class CNTKLib
	{
		internal static NotSupportedException NotAvailable(string what) =>
			new NotSupportedException("CNTK is not available on this machine: cannot " + what + ".");

		private static Function Unary(string op, Variable x, string name = "") => new Function(op, x.Shape, x.DynamicAxes, name, x);

		/// <summary>
		/// Element-wise operations broadcast to the operand of higher rank.
		/// </summary>
		private static Function Binary(string op, Variable a, Variable b, string name = "")
		{
			var x = b.Shape.Rank > a.Shape.Rank ? b : a;
			return new Function(op, x.Shape, a.DynamicAxes.Count >= b.DynamicAxes.Count ? a.DynamicAxes : b.DynamicAxes, name, a, b);
		}

		public static Function Times(Variable left, Variable right, string name = "") =>
			new Function("Times", new NDShape(left.Shape.Dimensions.Take(Math.Max(1, left.Shape.Rank - Math.Max(1, right.Shape.Rank))).ToArray()),
				right.DynamicAxes, name, left, right);

		public static Function Plus(Variable left, Variable right, string name = "") => Binary("Plus", left, right, name);
		public static Function ElementTimes(Variable left, Variable right, string name = "") => Binary("ElementTimes", left, right, name);
		public static Function ReLU(Variable x, string name = "") => Unary("ReLU", x, name);
		public static Function Sigmoid(Variable x, string name = "") => Unary("Sigmoid", x, name);
		public static Function Tanh(Variable x, string name = "") => Unary("Tanh", x, name);
		public static Function Softmax(Variable x, string name = "") => Unary("Softmax", x, name);
		/// <summary>
		/// The axis is ignored in this stub, whereas CNTK normalises along that axis; the output
		/// shape is the input's either way.
		/// </summary>
		public static Function Softmax(Variable x, Axis axis, string name = "") => Unary("Softmax", x, name);
		public static Function Softplus(Variable x, string name = "") => Unary("Softplus", x, name);
		public static Function Exp(Variable x, string name = "") => Unary("Exp", x, name);
		public static Function Log(Variable x, string name = "") => Unary("Log", x, name);
		/// <summary>
		/// The rate and seed are ignored here, while CNTK zeroes a random fraction of elements at
		/// that rate during training; only the shape is kept.
		/// </summary>
		public static Function Dropout(Variable x, double dropoutRate, uint seed, string name = "") => Unary("Dropout", x, name);
		public static Function PastValue(Variable x, string name = "") => Unary("PastValue", x, name);
		public static Function FutureValue(Variable x, string name = "") => Unary("FutureValue", x, name);

		/// <summary>
		/// First and last step of a sequence: the sequence axis is gone, the batch axis stays.
		/// </summary>
		public static Function SequenceFirst(Variable x, string name = "") =>
			new Function("SequenceFirst", x.Shape, x.DynamicAxes.Skip(1).ToList(), name, x);

		public static Function SequenceLast(Variable x, string name = "") =>
			new Function("SequenceLast", x.Shape, x.DynamicAxes.Skip(1).ToList(), name, x);

		public static Function Splice(VariableVector operands, Axis axis, string name = "")
		{
			var dims = operands[0].Shape.Dimensions.ToArray();
			dims[axis.StaticAxisIndex] = operands.Sum(v => v.Shape[axis.StaticAxisIndex]);
			return new Function("Splice", new NDShape(dims), operands[0].DynamicAxes, name, operands.ToArray());
		}

		public static Function SquaredError(Variable prediction, Variable targets, string name = "") =>
			new Function("SquaredError", new NDShape(), targets.DynamicAxes, name, prediction, targets);

		public static CNTKDictionary ConstantInitializer(double value) => new CNTKDictionary {{"type", "constant"}, {"value", value}};

		public static CNTKDictionary GlorotUniformInitializer(double scale, int outputRank, int filterRank, uint seed) =>
			new CNTKDictionary {{"type", "glorotUniform"}, {"scale", scale}, {"outputRank", outputRank}, {"filterRank", filterRank}, {"seed", seed}};

		public static CNTKDictionary XavierInitializer(double scale, int outputRank, int filterRank, uint seed) =>
			new CNTKDictionary {{"type", "xavier"}, {"scale", scale}, {"outputRank", outputRank}, {"filterRank", filterRank}, {"seed", seed}};

		public static uint MaxNumCPUThreads { get; private set; } = 1;
		public static void SetMaxNumCPUThreads(uint numCPUThreads) => MaxNumCPUThreads = numCPUThreads;

		public static TrainingParameterScheduleDouble MomentumAsTimeConstantSchedule(double timeConstant) =>
			new TrainingParameterScheduleDouble(Math.Exp(-1.0 / timeConstant));
	}

	/// <summary>
	/// Data of a batch, one dense vector per sample (per step for sequences).
	/// </summary>
	public class Value
	{
		private readonly List<List<object>> samples;

		private Value(List<List<object>> samples) => this.samples = samples;

		public static Value CreateBatch<T>(NDShape sampleShape, IEnumerable<T> batch, DeviceDescriptor device, bool readOnly = false)
		{
			var all = batch.Cast<object>().ToList();
			var size = sampleShape.TotalSize;
			return new Value(Enumerable.Range(0, all.Count / size).Select(i => all.GetRange(i * size, size)).ToList());
		}

		/// <summary>
		/// Sequences of one-hot indices, each step expanded into a dense vector of dimension entries.
		/// </summary>
		public static Value CreateBatchOfSequences<T>(int dimension, IEnumerable<IEnumerable<int>> sequences,
			IEnumerable<bool> sequenceStartFlags, DeviceDescriptor device, bool readOnly = false)
		{
			var zero = (object) default(T);
			var one = Convert.ChangeType(1, typeof(T));
			// The start flags are not used and all sequences are flattened into one list of steps,
			// so sequence boundaries are lost, unlike in CNTK.
			return new Value(sequences.SelectMany(s => s).Select(ind =>
				Enumerable.Range(0, dimension).Select(j => j == ind ? one : zero).ToList()).ToList());
		}

		/// <summary>
		/// This gives one list per sample or per sequence step, whereas CNTK gives one list per
		/// sequence with its steps flattened together, so sequence batches come back split step by
		/// step.
		/// </summary>
		public IList<IList<T>> GetDenseData<T>(Variable outputVariable) =>
			samples.Select(s => (IList<T>) s.Cast<T>().ToList()).ToList();
	}

	public class TrainingParameterScheduleDouble
	{
		public double Value { get; }

		public TrainingParameterScheduleDouble(double value) => Value = value;
	}

	public class AdditionalLearningOptions
	{
		public bool gradientClippingWithTruncation;
		public double gradientClippingThresholdPerSample;
	}

	public class Learner : IDisposable
	{
		public IList<Parameter> Parameters { get; }
		public TrainingParameterScheduleDouble LearningRate { get; private set; }
		public TrainingParameterScheduleDouble Momentum { get; }
		public AdditionalLearningOptions Options { get; }

		private Learner(IList<Parameter> parameters, TrainingParameterScheduleDouble learningRate,
			TrainingParameterScheduleDouble momentum, AdditionalLearningOptions options)
		{
			Parameters = parameters;
			LearningRate = learningRate;
			Momentum = momentum;
			Options = options;
		}

		/// <summary>
		/// The unitGain flag is dropped here, while CNTK uses it to decide whether the momentum
		/// update scales the gradient by one minus the momentum.
		/// </summary>
		public static Learner MomentumSGDLearner(IList<Parameter> parameters, TrainingParameterScheduleDouble learningRateSchedule,
			TrainingParameterScheduleDouble momentumSchedule, bool unitGain, AdditionalLearningOptions additionalOptions) =>
			new Learner(parameters, learningRateSchedule, momentumSchedule, additionalOptions);

		public void SetLearningRateSchedule(TrainingParameterScheduleDouble learningRateSchedule) => LearningRate = learningRateSchedule;

		public void Dispose() { }
	}

	public class Trainer : IDisposable
	{
		public Function Model { get; }
		public Function LossFunction { get; }
		public IList<Learner> Learners { get; }

		private Trainer(Function model, Function lossFunction, IList<Learner> learners)
		{
			Model = model;
			LossFunction = lossFunction;
			Learners = learners;
		}

		/// <summary>
		/// The evaluation function is dropped in this stub, while CNTK keeps it for the trainer's
		/// evaluation results.
		/// </summary>
		public static Trainer CreateTrainer(Function model, Function lossFunction, Function evaluationFunction, IList<Learner> parameterLearners) =>
			new Trainer(model, lossFunction, parameterLearners);

		/// <summary>
		/// This always throws here, whereas CNTK runs one training step on the minibatch and
		/// updates the parameters.
		/// </summary>
		public bool TrainMinibatch(IDictionary<Variable, Value> arguments, bool isSweepEndInArguments, DeviceDescriptor computeDevice) =>
			throw CNTKLib.NotAvailable("train a network");

		/// <summary>
		/// This always throws here, as no minibatch can be trained, while CNTK returns the average
		/// loss of the last minibatch.
		/// </summary>
		public double PreviousMinibatchLossAverage() => throw CNTKLib.NotAvailable("train a network");

		/// <summary>
		/// This is empty in this stub, while in CNTK Dispose releases the native object behind the
		/// wrapper.
		/// </summary>
		public void Dispose() { }
	}
}
