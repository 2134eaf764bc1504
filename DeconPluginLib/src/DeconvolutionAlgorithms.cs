/*
 * Finds deconvolution plugins when it is constructed. It scans the entry assembly's folder for
 * files named DeconPlugin_*.dll, loads each one by assembly name, and tries to create an instance
 * of every type it contains. It keeps the instances that implement IDeconvolutionPlugin in a list
 * shown in the property grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;

namespace DeconPluginLib
{
    [Browsable(true)]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DeconvolutionAlgorithms
    {
        [Browsable(true)]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        [ReadOnly(true)]
        public List<IDeconvolutionPlugin> DeconvolutionPlugins { get; set; } = new List<IDeconvolutionPlugin>();

        public DeconvolutionAlgorithms()
        {
            DeconvolutionPlugins.Clear();
            var maindir = Assembly.GetEntryAssembly().Location;
            var dir = Path.GetDirectoryName(maindir);

            var dlls = Directory.GetFiles(dir, "DeconPlugin_*.dll");

            foreach (var dll in dlls)
            {
                // Takes the text between the last directory separator and the first ".dll"
                // (matched case-insensitively), so ".../DeconPlugin_Foo.dll" gives
                // "DeconPlugin_Foo". Assembly.Load then resolves the assembly by that name, not by
                // the path.
                var assemblyname = dll.Substring(dll.LastIndexOf(Path.DirectorySeparatorChar.ToString(), StringComparison.InvariantCulture) + 1, dll.ToLower().IndexOf(".dll", StringComparison.InvariantCulture) - dll.LastIndexOf(Path.DirectorySeparatorChar.ToString(), StringComparison.InvariantCulture) - 1);
                var asm = Assembly.Load(assemblyname);
                var types = asm.GetTypes();
                foreach (var type in types)
                {
                    try
                    {
                        // Types that cannot be created with no arguments throw here, and the empty
                        // catch skips them. This covers interfaces, abstract classes and types
                        // without a parameterless constructor.
                        var o = Activator.CreateInstance(type);
                        if (o is IDeconvolutionPlugin plugin)
                            DeconvolutionPlugins.Add(plugin);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }



    }
}
