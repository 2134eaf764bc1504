/*
 * Defines the "convert" verb's two positional arguments, the input and output mqpar paths, each
 * with a default file name.
 */
using CommandLine;

namespace MqparConverter
{
    [Verb("convert", HelpText = "Convert mqpar file between versions.")]
    class ConvertOptions
    {
        [Value(0, MetaName = "input", Default = "mqpar.xml", HelpText = "Path to the original mqpar file.")]
        public string Input { get; set; }

        [Value(1, MetaName = "output", Default = "mqpar_new.xml", HelpText = "Path to the converted mqpar file.")]
        public string Output { get; set; }
    }
}
