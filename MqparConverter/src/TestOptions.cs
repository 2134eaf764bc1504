/*
 * Defines the "test" verb: one positional mqpar path with a default, and a flag that switches
 * failure reporting to TeamCity service messages.
 */
using CommandLine;

namespace MqparConverter
{
    [Verb("test", HelpText = "Try to parse the mqpar file.")]
    class TestOptions
    {
        [Value(0, MetaName = "mqpar", Default = "mqpar.xml", HelpText = "Path to the original mqpar file.")]
        public string Path { get; set; }

        [Option(Default = false, HelpText = "Report teamcity unit test control strings.")]
        public bool Teamcity { get; set; }
    }
}
