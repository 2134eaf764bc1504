/*
 * Defines the base for peptide regression trainers, listed through INamedListItem, and an
 * enumerator that pairs peptides with target values. The array overload of Train wraps x and y in
 * a TupleEnumerator and passes it to the abstract enumerator overload, so subclasses implement
 * training once, over a stream of peptide and value pairs.
 */
using BaseLibS.Api;
using BaseLibS.Param;
using System;
using System.Collections.Generic;

namespace MsLib.Predict.Regression
{
    public abstract class PeptideRegressionMethod: INamedListItem
    {
        public PeptideRegressionModel Train(PeptideInstance[] x, double[] y, Parameters param)
        {
            return Train(new TupleEnumerator(x, y), param);
        }

        public abstract PeptideRegressionModel Train(IEnumerator<Tuple<PeptideInstance, double>> e, Parameters param);

        public abstract Parameters Parameters { get; }

        public abstract string Name { get; }

        public abstract string Description { get; }

        public abstract float DisplayRank { get; }

        public abstract bool IsActive { get; }
    }

    public class TupleEnumerator: IEnumerator<Tuple<PeptideInstance, double>>
    {
        private PeptideInstance[] x;
        private double[] y;

        /// <summary>
        /// Starts before the first element, so MoveNext must be called before Current is read.
        /// </summary>
        private int index = -1;

        public TupleEnumerator(PeptideInstance[] x, double[] y)
        {
            this.x = x;
            this.y = y;
        }

        public void Dispose()
        {
            // After Dispose, MoveNext and Current throw NullReferenceException because both arrays
            // are gone.
            x = null;
            y = null;
        }

        public bool MoveNext()
        {
            index++;
            // The length comes from x alone; y needs at least as many entries, and any extra y
            // values are never read.
            return index < x.Length;
        }

        public void Reset()
        {
            index = -1;
        }

        public Tuple<PeptideInstance, double> Current
        {
            // Builds a new Tuple on every read.
            get { return new Tuple<PeptideInstance, double>(x[index], y[index]); }
        }

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }
    }
}
