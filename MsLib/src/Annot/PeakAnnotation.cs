using System.Linq;

namespace MsLib.Annot {
    /// <summary>
    /// Describes what a peak of a fragment spectrum is, e.g. "y7", "b3(2+)" or "y4-H2O". The
    /// series tables hand out one instance per ion, so instances can be compared by reference.
    /// </summary>
    public class PeakAnnotation {
        public string Series { get; }
        /// <summary>The ion number (1-based); 0 for annotations outside a series.</summary>
        public int Index { get; }
        public int Charge { get; }
        public IonType IonType { get; }
        public double Score { get; set; }
        private readonly string text;

        public PeakAnnotation(string text) {
            this.text = text;
            Series = "";
            Charge = 1;
        }

        protected PeakAnnotation(string series, int index, int charge, IonType ionType, string suffix) {
            Series = series;
            Index = index;
            Charge = charge;
            IonType = ionType;
            text = series + index + suffix + (charge > 1 ? "(" + charge + "+)" : "");
        }

        /// <summary>True for the N-terminal series a, b and c (and their variants).</summary>
        public bool IsNTerminal => Series.Length > 0 && "abc".IndexOf(Series[0]) >= 0;

        public override string ToString() => text;

        /// <summary>Text of each annotation; null entries give empty strings.</summary>
        public static string[] ToStrings(PeakAnnotation[] annotations) {
            return annotations == null ? new string[0] : annotations.Select(a => a?.ToString() ?? "").ToArray();
        }
    }

    /// <summary>An ion of a fragment ladder.</summary>
    public class MsmsPeakAnnotation : PeakAnnotation {
        public MsmsPeakAnnotation(string series, int index, int charge, IonType ionType)
            : base(series, index, charge, ionType, "") { }
    }

    /// <summary>An ion of a fragment ladder that has lost water, ammonia or a modification's neutral loss.</summary>
    public class LossPeakAnnotation : PeakAnnotation {
        public string Loss { get; }

        public LossPeakAnnotation(string series, int index, int charge, IonType ionType, string loss)
            : base(series, index, charge, ionType, loss) {
            Loss = loss;
        }
    }
}
