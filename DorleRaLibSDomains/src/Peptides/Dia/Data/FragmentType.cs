/*
 * Describes one fragment ion by series (a, b or y), 1-based index, charge and neutral loss. It
 * parses from and formats to annotations such as "y7", "b3-H2O" or "y5(2+)". The parsing
 * constructor strips suffixes in a fixed order: charge, then water loss, then ammonia loss. Only
 * then does it read the series letter and the index. Defaults are charge 1, no loss and series y.
 */
using System;

namespace DorleRaLibS.Domains.Peptides.Dia.Data {
    public class FragmentType {
        public int Index { get; }
        public int Charge { get; } = 1;
        public NeutralLossType NeutralLoss { get; } = NeutralLossType.None;
        public MainSeries Series { get; } = MainSeries.Y;

        public FragmentType(string s) {
            // Suffixes are removed from the end one at a time, so "b4-H2O(2+)" parses. In
            // "b4(2+)-H2O" the charge text is left in place, and int.Parse throws on "4(2+)".
            if (s.EndsWith("(+2)") || s.EndsWith("(2+)")) {
                Charge = 2;
                s = s.Substring(0, s.Length - 4);
            }
            if (s.EndsWith("-H2O")) {
                NeutralLoss = NeutralLossType.H2O;
                s = s.Substring(0, s.Length - 4);
            }
            if (s.EndsWith("-NH3")) {
                NeutralLoss = NeutralLossType.NH3;
                s = s.Substring(0, s.Length - 4);
            }
            // A string with no series letter keeps the default y, so "7" parses as y7. A
            // non-numeric remainder makes int.Parse throw.
            if (s.StartsWith("y")) {
                Series = MainSeries.Y;
                s = s.Substring(1);
            }
            else if (s.StartsWith("b")) {
                Series = MainSeries.B;
                s = s.Substring(1);
            }
            else if (s.StartsWith("a")) {
                Series = MainSeries.A;
                s = s.Substring(1);
            }
            Index = int.Parse(s);
        }

        public bool IsNterminal {
            get {
                switch (Series) {
                    case MainSeries.A: return true;
                    case MainSeries.B: return true;
                    case MainSeries.Y: return false;
                }
                throw new Exception("Never get here.");
            }
        }

        public FragmentType(int index, int charge, MainSeries series = MainSeries.Y,
                            NeutralLossType neutralLoss = NeutralLossType.None) {
            Index = index;
            Charge = charge;
            NeutralLoss = neutralLoss;
            Series = series;
        }

        /// <summary>
        /// The charge-2 branch is checked first, so a doubly charged fragment with a loss prints
        /// without the loss; b4-H2O at charge 2 prints "b4(2+)". Charges other than 2 print like
        /// charge 1. Enum names are lowercased for the series ("y") but kept as-is for the loss
        /// ("H2O").
        /// </summary>
        public override string ToString() {
            if (Charge == 2) {
                return $"{Series.ToString().ToLower()}{Index}(2+)";
            }
            if (NeutralLoss != NeutralLossType.None) {
                return $"{Series.ToString().ToLower()}{Index}-{NeutralLoss}";
            }
            return $"{Series.ToString().ToLower()}{Index}";
        }
    }
}
