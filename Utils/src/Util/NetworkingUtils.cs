using System;
using System.Diagnostics;

namespace Utils.Util
{
	public static class NetworkingUtils
	{
		/// <summary>
		/// Opens the url in the system's browser; returns false when no browser could be started.
		/// </summary>
		public static bool TryOpenUrl(string url)
		{
			string opener = Environment.OSVersion.Platform == PlatformID.Unix ? "xdg-open" : null;
			try
			{
				Process.Start(opener == null ? new ProcessStartInfo(url) { UseShellExecute = true }
					: new ProcessStartInfo(opener, "\"" + url + "\"") { UseShellExecute = false });
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
