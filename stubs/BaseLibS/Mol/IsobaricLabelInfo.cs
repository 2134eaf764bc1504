// Stand-in for BaseLibS.Mol.IsobaricLabelInfo: one isobaric label channel with its isotope impurity corrections (in percent).
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Util;

namespace BaseLibS.Mol {
	[Serializable]
	public class IsobaricLabelInfo {
		public string internalLabel = "";
		public string terminalLabel = "";
		public double correctionFactorM2;
		public double correctionFactorM1;
		public double correctionFactorP1;
		public double correctionFactorP2;
		public bool tmtLike;

		/// <summary>The fields as written to and read from a parameter file, in file order.</summary>
		public readonly List<InputParameter> vals = new List<InputParameter> {
			new InputParameter<string>("internalLabel", "internalLabel", ""),
			new InputParameter<string>("terminalLabel", "terminalLabel", ""),
			new InputParameter<double>("correctionFactorM2", "correctionFactorM2"),
			new InputParameter<double>("correctionFactorM1", "correctionFactorM1"),
			new InputParameter<double>("correctionFactorP1", "correctionFactorP1"),
			new InputParameter<double>("correctionFactorP2", "correctionFactorP2"),
			new InputParameter<bool>("tmtLike", "tmtLike")
		};
		public readonly Dictionary<string, InputParameter> map;

		public IsobaricLabelInfo() {
			map = vals.ToDictionary(v => v.Name);
		}

		/// <summary>A table row as the form writes it (current culture): internal label, terminal label, corrections -2, -1, +1, +2, TMT-like flag.</summary>
		public IsobaricLabelInfo(string[] row) : this() {
			internalLabel = row[0];
			terminalLabel = row[1];
			correctionFactorM2 = double.Parse(row[2]);
			correctionFactorM1 = double.Parse(row[3]);
			correctionFactorP1 = double.Parse(row[4]);
			correctionFactorP2 = double.Parse(row[5]);
			tmtLike = bool.Parse(row[6]);
		}
	}
}
