/*
 * Names the training objective: two binary logistic forms, softmax, or soft probability.
 */
namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
  public enum LearningObjective { BinaryLogistic, BinaryLogisticRaw, SoftMax, SoftProb }
}
