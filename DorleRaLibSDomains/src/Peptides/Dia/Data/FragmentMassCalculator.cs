/*
 * Computes the m/z of one fragment ion of a peptide from its sequence, its variable modification
 * state and its fixed modifications. CalcFragMasses fetches the full a, b or y series for the
 * fragment's series. It builds that series through CreateSeries on first use and caches it per
 * series. It then takes the entry at the fragment index, subtracts any neutral loss and converts
 * the singly charged value to the requested charge. Each series builder gets N- or C-terminal
 * masses from FragmentSeries, removes one proton mass from each and passes the result to the
 * matching series function.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Fragment;
using MsLib.Search;
using DorleRaLibS.Domains.Peptides.Dia.Library;

namespace DorleRaLibS.Domains.Peptides.Dia.Data {
    public class FragmentMassCalculator {
    private readonly string sequence;
    private readonly PeptideModificationState mods;
    private readonly PeptideModificationInfo fixedMods;
    /// <summary>
    /// Cache of full series keyed by series type. Each entry is computed at most once per instance.
    /// </summary>
    private readonly Dictionary<MainSeries, double[]> mainSeries = new Dictionary<MainSeries, double[]>();

    public FragmentMassCalculator(string sequence, PeptideModificationState mods, Modification[] fixedMods) {
        this.sequence = sequence;
        this.mods = mods;
        // Fixed modifications are resolved against this sequence once and reused for every series.
        this.fixedMods = new PeptideModificationInfo(sequence, Modification.ToDictionary(fixedMods));
    }
    /// <summary>
    /// Same mapping as FragmentType.IsNterminal: a and b are N-terminal, y is not, and any other
    /// value throws.
    /// </summary>
    public bool IsNterm(MainSeries ms) {
        switch (ms) {
            case MainSeries.A: return true;
            case MainSeries.B: return true;
            case MainSeries.Y: return false;
        }
        throw new ArgumentException("Unknown main series.");
    }
    public double CalcFragMasses(FragmentType fragmentType) {
        if (!mainSeries.ContainsKey(fragmentType.Series)) {
            mainSeries.Add(fragmentType.Series, CreateSeries(fragmentType.Series));
        }
        var series = mainSeries[fragmentType.Series];
        // Index is 1-based, so b2 reads element 1. An index of 0 or one past the series length
        // throws.
        double mass = series[fragmentType.Index - 1];
        mass -= NeutralLossContribution(fragmentType.NeutralLoss);
        // Series values are treated as singly charged, with one proton included. For charge z the
        // value without that proton is divided by z and one proton is added back. For example,
        // 1001.0073 at charge 2 gives 1000/2 + 1.0073 = 501.0073 when the proton mass is 1.0073.
        return (mass - Molecule.massProton)/fragmentType.Charge + Molecule.massProton;
    }

    /// <summary>
    /// None, and any loss type not listed, subtracts nothing.
    /// </summary>
    private double NeutralLossContribution(NeutralLossType nl) {
        switch (nl) {
            case NeutralLossType.H2O: return Molecule.massWater;
            case NeutralLossType.NH3: return Molecule.massAmmonia;
        }
        return 0;
    }

    public double[] CreateSeries(MainSeries series) {
        switch (series) {
            case MainSeries.A: return CreateASeries();
            case MainSeries.B: return CreateBSeries();
            case MainSeries.Y: return CreateYSeries();
        }
        throw new ArgumentException("Unknown main series.");
    }
    private double[] CreateASeries() {
        var seq = FragmentSeries.GetNtermMasses(sequence, null, null, out _, out _, fixedMods, mods, null, null, null, null, null);
        seq = SubtractProton(seq);
        return FragmentSeries.GetASeries(seq);
    }

    /// <summary>
    /// Returns a new array and leaves the input unchanged.
    /// </summary>
    private static double[] SubtractProton(double[] s) {
        double[] ns = new double[s.Length];
        for (int i = 0; i < ns.Length; i++) ns[i] = s[i] - Molecule.massProton;
        return ns;
    }

    private double[] CreateBSeries() {
        var seq = FragmentSeries.GetNtermMasses(sequence, null, null, out _, out _, fixedMods, mods, null, null, null, null, null);
        seq = SubtractProton(seq);
        return FragmentSeries.GetBSeries(seq);
    }
    private double[] CreateYSeries() {
        var seq = FragmentSeries.GetCtermMasses(sequence, null, null, out _, fixedMods, mods, null, null, null, null, null);
        seq = SubtractProton(seq);
        return FragmentSeries.GetYSeries(seq);
    }
    }
}
