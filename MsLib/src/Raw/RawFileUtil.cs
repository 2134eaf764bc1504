using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BaseLibS.Ms;

namespace MsLib.Raw
{
	/// <summary>
	/// Opens raw files through this library's mzXML reader and the reader plug-ins, PluginRaw*.dll beside this
	/// library. They reference this library, so they are found by assembly name at run time.
	/// </summary>
	public static class RawFileUtil
	{
		private static RawFile[] templates;

		/// <summary>One instance, without a path, of the mzXML reader and of every reader type in the plug-ins.</summary>
		private static RawFile[] Templates
		{
			get
			{
				if (templates != null) return templates;
				var dir = Path.GetDirectoryName(typeof(RawFileUtil).Assembly.Location);
				var result = new List<RawFile> { new MzXmlRawFile() };
				foreach (var dll in Directory.GetFiles(dir, "PluginRaw*.dll").OrderBy(f => f, StringComparer.Ordinal))
				{
					var asm = Assembly.Load(Path.GetFileNameWithoutExtension(dll));
					foreach (var type in asm.GetTypes().Where(t => typeof(RawFile).IsAssignableFrom(t) && !t.IsAbstract))
					{
						result.Add((RawFile)Activator.CreateInstance(type));
					}
				}
				return templates = result.ToArray();
			}
		}

		/// <summary>
		/// The reader for path and a code: 0 for a raw file, 3 when its reader isn't installed (the caller shows
		/// the template's InstallMessage), 1 for another folder and 2 for anything else; no template for 1 and 2.
		/// </summary>
		public static (RawFile, int) FindSuitableTemplate(string path)
		{
			foreach (var t in Templates)
			{
				if (path.EndsWith(t.Suffix, StringComparison.OrdinalIgnoreCase) && t.IsSuitableFile(path))
				{
					return (t, t.IsInstalled ? 0 : 3);
				}
			}
			return (null, Directory.Exists(path) ? 1 : 2);
		}

		/// <summary>A new reader for path; throws when path is no raw file that an installed reader opens.</summary>
		public static RawFile CreateRawFile(string path)
		{
			(RawFile t, int code) = FindSuitableTemplate(path);
			if (code == 3) throw new Exception(t.InstallMessage);
			if (code != 0) throw new Exception(path + " is not a raw file that can be read.");
			var rawFile = (RawFile)Activator.CreateInstance(t.GetType());
			rawFile.Path = path;
			return rawFile;
		}
	}
}
