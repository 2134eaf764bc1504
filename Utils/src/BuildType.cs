using BaseLibS.Util;

namespace Utils
{
	/// <summary>
	/// Settings of this build. publicVersion stays a const, since callers use it in constant
	/// expressions; a public build hides the features still in development and the desktop
	/// program's startup dialog. This build is not public: the desktop program asks for its mode.
	/// </summary>
	public static class BuildType
	{
		public const bool publicVersion = false;
#if DEBUG
		public static readonly bool debug = true;
#else
		public static readonly bool debug = false;
#endif
		/// <summary>
		/// How workers run their tasks: by default each task in its own task-runner process; a
		/// program run in one process (and the tests) may set Thread.
		/// </summary>
		public static CalculationType calculationType = CalculationType.ExternalProcess;
	}
}
