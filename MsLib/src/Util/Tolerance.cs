/*
 * Holds an XML-serializable mass tolerance as a value and a unit, and tests whether two masses
 * agree within it, either in daltons or in parts per million.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace MsLib.Util
{
    [Serializable]
    [DebuggerStepThrough]
    [XmlType(AnonymousType = true)]
    [XmlRoot(ElementName = "Tolerance", IsNullable = true)]
    public class Tolerance
    {
        [XmlElement("Value")]
        public double Value { get; set; }

        [XmlElement("Unit")]
        public Unit Unit { get; set; }

        public Tolerance(double value, Unit unit)
        {
            this.Value = value;
            this.Unit = unit;
        }

        /// <summary>
        /// For any non-dalton unit, a value of 10 at m = 500 gives 10 * 0.000001 * 500 = 0.005.
        /// </summary>
        public double Delta(double m)
        {
            return Unit == Unit.Dalton ? Value : Value * (0.000001 * m);
        }

        /// <summary>
        /// The ppm test divides by m1, so it is relative to the first mass.
        /// </summary>
        public bool Matches( double m1, double m2)
        {
            return Unit == Unit.Dalton ? Math.Abs(m1 - m2) <= this.Value : (Math.Abs(m1 - m2) / m1) * 1000000 <= this.Value;
        }

        public static bool Matches(double m1, double m2, double tol, bool inPpm)
        {
            return !inPpm ? Math.Abs(m1 - m2) <= tol : (Math.Abs(m1 - m2) / m1) * 1000000 <= tol;
        }
    }
}
