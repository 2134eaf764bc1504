/*
 * Defines what every plugin must provide. Read-only metadata is hidden from the property grid,
 * while the Active flag and the mass window can be edited there. There are two processing paths:
 * one returns a deconvolved Spectrum directly, and the other processes a whole mzXML file and
 * reports its output through the events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DeconPluginLib
{
    public interface IDeconvolutionPlugin
    {
        [Browsable(false)]
        string Name { get; }
        [Browsable(false)]
        string Description { get; }
        [Browsable(false)]
        DeconvolutionPluginType Type { get; }
        [Browsable(true)]
        bool Active { get; set; }
        [Browsable(false)]
        bool ReturnsZeroChargeSpectrum { get; }
        [Browsable(false)]
        bool ReturnsIsotopicClusters { get; }
        [Browsable(false)]
        bool ReturnsChargeClusters { get; }
        [Browsable(true)]
        double LowerMass { get; set; }
        [Browsable(true)]
        double UpperMass { get; set; }

        Spectrum DeconvolveSingleSpectrum(Spectrum spectrum);

        void DeconvolveFullMzxmlFile(string mzxmlFileName, double[] retentionTimes);

        event EventHandler<(int, double, double[], double[], string)> WriteSpectrumToXml;
        /// <summary>
        /// Log messages carry an ms_level together with their text.
        /// </summary>
        event EventHandler<(int ms_level, string text)> WriteLogMessage;
        event EventHandler<List<IsotopicCluster>> WriteFeatures;
    }
}
