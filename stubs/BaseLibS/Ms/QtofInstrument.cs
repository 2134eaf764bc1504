// Stand-in for BaseLibS.Ms.QtofInstrument: the base of quadrupole time-of-flight instrument types.
using System;

namespace BaseLibS.Ms {
	[Serializable]
	public abstract class QtofInstrument : MsInstrument {
		protected QtofInstrument(int index) : base(index) { }
	}
}
