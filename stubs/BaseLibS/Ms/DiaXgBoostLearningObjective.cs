// Stand-in for BaseLibS.Ms.DiaXgBoostLearningObjective: the objective of the boosted-tree DIA scoring; values equal the parameter indices.
namespace BaseLibS.Ms {
	public enum DiaXgBoostLearningObjective { BinaryLogistic, RegLinear, RegLogistic, RegTweedie }
}
