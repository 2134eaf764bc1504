/*
 * Packs a whole data set into CNTK minibatches once, in the constructor, and then replays them for
 * a fixed number of epochs. DataEnumerable only wraps a single DataEnumerator. That enumerator
 * groups consecutive samples into dictionaries that map the sequence, metadata and optional output
 * variables to Value batches. MoveNext walks an index array over those dictionaries and, when
 * shuffling is on, reshuffles it between epochs. Current pairs each minibatch with a flag that
 * marks the last one of an epoch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CNTK;

namespace DeepLearningCNTK.Models.SequenceRegression
{
    public class DataEnumerable : IEnumerable<Tuple<Dictionary<Variable, Value>, bool>>
    {
        private readonly DataEnumerator _enumerator;

        public DataEnumerable(int[][] sequenceData, double[] outputData, double[][][] metaData, Variable sequenceVar,
            Variable outputVar, Variable[] metaDataVars, int epoch, int minibatchSize, DeviceDescriptor device,
            bool shuffleAfterEpoch = true)
        {
            _enumerator = new DataEnumerator(sequenceData, outputData, metaData, sequenceVar, outputVar, metaDataVars,
                epoch, minibatchSize, device, shuffleAfterEpoch);
        }

        public IEnumerator<Tuple<Dictionary<Variable, Value>, bool>> GetEnumerator()
        {
            // Always returns the same enumerator, so iterating twice resumes where an unfinished
            // pass stopped unless Reset is called; a finished pass starts over.
            return _enumerator;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private class DataEnumerator : IEnumerator<Tuple<Dictionary<Variable, Value>, bool>>
        {
            private readonly List<Dictionary<Variable, Value>> _data;
            private readonly System.Random _rnd;
            /// <summary>
            /// Order in which the stored minibatches are visited. It starts as 0..n-1 and is
            /// permuted in place between epochs, and Reset does not restore it.
            /// </summary>
            private readonly int[] _indexes;
            private readonly int _maxPos;
            private readonly int _maxEpoch;

            /// <summary>
            /// Starts at -1 so the first MoveNext lands on minibatch 0.
            /// </summary>
            private int _curPos = -1;
            private int _curEpoch = 0;
            
            public DataEnumerator(int[][] sequenceData, double[] outputData, double[][][] metaData, Variable sequenceVar,
                Variable outputVar, Variable[] metaDataVars, int epoch, int minibatchSize, DeviceDescriptor device,
                bool shuffle = true)
            {
                var sequences = new List<int[]>();
                List<double>[] metadata = null;
                if (metaDataVars != null)
                {
                    metadata = new List<double>[metaDataVars.Length];
                    for (var i = 0; i < metaDataVars.Length; i++)
                    {
                        metadata[i] = new List<double>();
                    }
                }
                var outputs = new List<double>();
                var validMask = new List<bool>();

                int miniBatchCount = 0;

                _data = new List<Dictionary<Variable, Value>>();

                for (var i = 0; i < sequenceData.Length; i++)
                {
                    // Flushes the gathered samples before adding one that would exceed
                    // minibatchSize. For example, 10 samples with size 4 give batches of 4, 4 and
                    // 2, the last coming from the block after the loop.
                    if (miniBatchCount + 1 > minibatchSize)
                    {
                        // The int-sequence overload treats each entry as a one-hot index over
                        // Shape[0] classes. Each true flag in validMask marks its sequence as
                        // starting anew.
                        var data = new Dictionary<Variable, Value>
                        {
                            {sequenceVar, Value.CreateBatchOfSequences<double>(sequenceVar.Shape[0], sequences, validMask, device)},
                        };
                        if (metaDataVars != null)
                        {
                            for (var j = 0; j < metaDataVars.Length; j++)
                            {
                                // The metadata values of all samples in the batch are flattened
                                // into one list per variable, and CreateBatch cuts that list into
                                // samples of the variable's shape.
                                data.Add(metaDataVars[j], Value.CreateBatch(metaDataVars[j].Shape, metadata[j], device));
                                // The lists are cleared after each flush so the next batch starts
                                // empty. When outputVar is null, no output Value is made and
                                // outputData is never read.
                                metadata[j].Clear();
                            }
                        }

                        if (outputVar != null)
                        {
                            data.Add(outputVar, Value.CreateBatch(outputVar.Shape, outputs, device));
                            outputs.Clear();
                        }
                        
                        _data.Add(data);

                        sequences.Clear();
                        validMask.Clear();

                        miniBatchCount = 0;
                    }

                    sequences.Add(sequenceData[i]);
                    if (metaDataVars != null)
                    {
                        for (var j = 0; j < metaDataVars.Length; j++)
                        {
                            // metaData is indexed as [sample][metadata variable], and each entry
                            // holds that sample's values for one variable.
                            metadata[j].AddRange(metaData[i][j]);
                        }
                    }

                    if (outputVar != null)
                    {
                        outputs.Add(outputData[i]);
                    }
                    validMask.Add(true);

                    miniBatchCount++;
                }

                if (sequences.Count != 0)
                {
                    var data = new Dictionary<Variable, Value>
                    {
                        {sequenceVar, Value.CreateBatchOfSequences<double>(sequenceVar.Shape[0], sequences, validMask, device)},
                    };
                    if (metaDataVars != null)
                    {
                        for (var j = 0; j < metaDataVars.Length; j++)
                        {
                            data.Add(metaDataVars[j], Value.CreateBatch(metaDataVars[j].Shape, metadata[j], device));
                        }
                    }

                    if (outputVar != null)
                    {
                        data.Add(outputVar, Value.CreateBatch(outputVar.Shape, outputs, device));
                    }

                    _data.Add(data);
                }

                _maxPos = _data.Count;
                _maxEpoch = epoch;
                // Uses the fixed seed 123, so shuffled orders repeat from run to run. Without
                // shuffling, every epoch uses the build order.
                _rnd = shuffle ? new System.Random(123) : null;
                _indexes = new int[_data.Count];
                for (var i = 0; i < _indexes.Length; i++)
                {
                    _indexes[i] = i;
                }
            }

            /// <summary>
            /// With 3 minibatches and epoch 2, calls first yield positions 0, 1 and 2. The wrap
            /// then bumps _curEpoch to 1, shuffles and yields 0, 1 and 2 again. The next wrap
            /// reaches 2, resets and returns false. The first epoch always uses the unshuffled
            /// order.
            /// </summary>
            public bool MoveNext()
            {
                _curPos++;
                if (_curPos == _maxPos)
                {
                    _curEpoch++;
                    if (_curEpoch == _maxEpoch)
                    {
                        Reset();
                        return false;
                    }

                    if (_rnd != null)
                    {
                        Utils.Shuffle(_indexes, _rnd);
                    }

                    _curPos = 0;
                }
                    
                return true;
            }

            /// <summary>
            /// Only rewinds position and epoch. The shuffled _indexes and the random state carry
            /// over, so a later pass visits the batches in a new order.
            /// </summary>
            public void Reset()
            {
                _curPos = -1;
                _curEpoch = 0;
            }

            /// <summary>
            /// Returns the stored dictionary itself, so every epoch reuses the same Value objects.
            /// The bool is true on the last minibatch of each epoch.
            /// </summary>
            public Tuple<Dictionary<Variable, Value>, bool> Current =>
                new Tuple<Dictionary<Variable, Value>, bool>(_data[_indexes[_curPos]], _curPos == _maxPos - 1);

            object IEnumerator.Current => Current;

            public void Dispose()
            {

            }
        }
    }
}
