/*
 * Helper routines for the models: a Fisher–Yates shuffle and index ranges, a mapping from
 * characters with modification codes to integer indices, min–max scaling and its inverse, and an
 * ordinary least-squares fit with intercept. DataEnumerable uses the shuffle between epochs. The
 * scaling maps the range onto 0 to 1, which is also the range of the sigmoid output in
 * ModelParameters.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Num;

namespace DeepLearningCNTK
{
    public static class Utils
    {
        /// <summary>
        /// Fisher–Yates shuffle in place: rnd.Next(n--) picks k from 0 to n-1 and swaps it with
        /// slot n-1. For length 3, k in 0..2 is swapped with slot 2, then k in 0..1 with slot 1.
        /// Arrays of length 0 or 1 stay as they are.
        /// </summary>
        public static void Shuffle<T>(T[] indexes, Random rnd)
        {
            int n = indexes.Length;
            while (n > 1)
            {
                var k = rnd.Next(n--);
                var temp = indexes[n];
                indexes[n] = indexes[k];
                indexes[k] = temp;
            }
        }

        public static void Shuffle(int n, Random rnd, out int[] indexes)
        {
            indexes = Range(n);
            Shuffle(indexes, rnd);
        }

        public static int[] Range(int n)
        {
            var idxs = new int[n];
            for (var i = 0; i < n; i++)
            {
                idxs[i] = i;
            }
            return idxs;
        }

        /// <summary>
        /// modifications[i] must have at least sequences[i].Length entries. Every (character, code)
        /// pair must be a key of modAa2Index, or the lookup throws KeyNotFoundException.
        /// </summary>
        public static int[][] EncodeSequence(string[] sequences, ushort[][] modifications,
            Dictionary<Tuple<char, ushort>, int> modAa2Index)
        {
            var encodedSequences = new int[sequences.Length][];
            for (var i = 0; i < sequences.Length; i++)
            {
                encodedSequences[i] = EncodeSequence(sequences[i], modifications[i], modAa2Index);
            }
            return encodedSequences;
        }

        public static int[] EncodeSequence(string sequence, ushort[] modification, Dictionary<Tuple<char, ushort>, int> modAa2Index)
        {
            var encodedSequence = new int[sequence.Length];
            for (var i = 0; i < sequence.Length; i++)
            {
                encodedSequence[i] = modAa2Index[new Tuple<char, ushort>(sequence[i], modification[i])];
            }
            return encodedSequence;
        }

        public static int[][] EncodeSequence(string[] sequences,
            Dictionary<Tuple<char, ushort>, int> modAa2Index)
        {
            var encodedSequences = new int[sequences.Length][];
            for (var i = 0; i < sequences.Length; i++)
            {
                encodedSequences[i] = EncodeSequence(sequences[i], modAa2Index);
            }
            return encodedSequences;
        }

        /// <summary>
        /// Unmodified variant: uses ushort.MaxValue as the modification code of every character, so
        /// the dictionary needs entries keyed with that code.
        /// </summary>
        public static int[] EncodeSequence(string sequence, Dictionary<Tuple<char, ushort>, int> modAa2Index)
        {
            var encodedSequence = new int[sequence.Length];
            for (var i = 0; i < sequence.Length; i++)
            {
                encodedSequence[i] = modAa2Index[new Tuple<char, ushort>(sequence[i], ushort.MaxValue)];
            }
            return encodedSequence;
        }

        public static double[] Encode(double[] value, double[] minValue, double[] maxValue)
        {
            var encodedValue = new double[value.Length];
            for (var i = 0; i < value.Length; i++)
            {
                encodedValue[i] = Encode(value[i], minValue[i], maxValue[i]);
            }
            return encodedValue;
        }

        /// <summary>
        /// Scales column j with minValue[j] and maxValue[j]. Rows may differ in length but must not
        /// be longer than the bound arrays.
        /// </summary>
        public static double[][] Encode(double[][] values, double[] minValue, double[] maxValue)
        {
            var encodedValues = new double[values.Length][];
            for (var i = 0; i < values.Length; i++)
            {
                encodedValues[i] = new double[values[i].Length];
                for (var j = 0; j < values[i].Length; j++)
                {
                    encodedValues[i][j] = Encode(values[i][j], minValue[j], maxValue[j]);
                }
            }
            return encodedValues;
        }

        public static double[] Encode(double[] values, double minValue, double maxValue)
        {
            var encodedValues = new double[values.Length];
            for (var i = 0; i < values.Length; i++)
            {
                encodedValues[i] = Encode(values[i], minValue, maxValue);
            }
            return encodedValues;
        }

        /// <summary>
        /// Min–max scaling: with min 10 and max 30, the value 20 gives 0.5. Values outside the
        /// range fall below 0 or above 1. When min equals max, the result is NaN or an infinity.
        /// </summary>
        public static double Encode(double value, double minValue, double maxValue)
        {
            return (value - minValue) / (maxValue - minValue);
        }

        public static double[] Decode(double[] encodedValues, double minValue, double maxValue)
        {
            var values = new double[encodedValues.Length];
            for (var i = 0; i < encodedValues.Length; i++)
            {
                values[i] = Decode(encodedValues[i], minValue, maxValue);
            }
            return values;
        }

        /// <summary>
        /// Inverse of Encode: 0.5 with min 10 and max 30 gives 0.5 * 20 + 10 = 20.
        /// </summary>
        public static double Decode(double encodedValue, double minValue, double maxValue)
        {
            return encodedValue * (maxValue - minValue) + minValue;
        }

        /// <summary>
        /// Solves the normal equations with a column of ones appended to x. cov is [XᵀX, Σx; Σxᵀ,
        /// n] and c is [Xᵀy; Σy], so for p = 1, cov is [[Σx², Σx], [Σx, n]]. Rows 0..p-1 of inv·c
        /// give the slopes b, and row p gives the intercept a.
        /// </summary>
        public static void LinearRegressionTrain(double[,] x, double[] y, out double[] b, out double a)
        {
            var n = x.GetLength(0);
            var p = x.GetLength(1);

            var cov = new double[p + 1, p + 1];
            for (var j = 0; j < p; j++)
                for (var k = 0; k < p; k++)
                    for (var i = 0; i < n; i++)
                        cov[j, k] += x[i, j] * x[i, k];

            for (var k = 0; k < p; k++)
                for (var i = 0; i < n; i++)
                {
                    cov[p, k] += x[i, k];
                    cov[k, p] += x[i, k];
                }

            for (var i = 0; i < n; i++)
                cov[p, p] += 1.0;

            // The augmented matrix is symmetric by construction, which matches the
            // symmetric-matrix inverse used here.
            var inv = NumUtils.InvertSymmMatrix(cov);

            var c = new double[p + 1];
            for (var k = 0; k < p; k++)
                for (var i = 0; i < n; i++)
                    c[k] += x[i, k] * y[i];

            for (var i = 0; i < n; i++)
                c[p] += y[i];

            b = new double[p];
            for (var k = 0; k < p; k++)
                for (var i = 0; i < p + 1; i++)
                    b[k] += inv[k, i] * c[i];

            a = 0.0;
            for (var k = 0; k < p + 1; k++)
                a += inv[p, k] * c[k];
        }
    }
}
