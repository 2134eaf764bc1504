/*
 * Entry point that dispatches the "convert" and "test" verbs through CommandLineParser, and each
 * verb handler returns the process exit code, 0 on success. Convert rewrites an mqpar file through
 * Converter, backing up the input first when it would be overwritten in place. Test only checks
 * that DorleRaParams can load the file, and reports failure to the console or as a TeamCity test
 * result.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using CommandLine;
using JetBrains.TeamCity.ServiceMessages.Write.Special;

namespace MqparConverter
{
    class Program
    {
        static int Main(string[] args)
        {
            // A failed parse, such as an unknown verb or bad arguments, maps to exit code 1.
            int returnCode = Parser.Default.ParseArguments<ConvertOptions, TestOptions>(args)
                .MapResult(
                (ConvertOptions opts) => RunConvert(opts),
                (TestOptions opts) => RunTest(opts),
                  errs => 1);
            // When a debugger is attached, the console window stays open until a key is pressed.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
            }

            return returnCode;
        }

        private static int RunTest(TestOptions opts)
        {
            bool status = TryDeserializeMqpar(opts.Path, out string errorMessage);

            // Usage examples on GitHub: https://github.com/JetBrains/teamcity-messages
            if (opts.Teamcity)
            {
                var serviceMessageFormatter = new TeamCityServiceMessages();
                var root = serviceMessageFormatter.CreateWriter();
                var suite = root.OpenTestSuite("serialize mqpar");
                // Leaving the using block by either return disposes the test writer, which closes
                // the test after any failure has been written.
                using (ITeamCityTestWriter test = suite.OpenTest(opts.Path))
                {
                    if (!status)
                    {
                        test.WriteFailed("Failed to deserialize " + opts.Path, errorMessage);
                        return 1;
                    }
                    return 0;
                }
            }
            else
            {
                if (status)
                {
                    return 0;
                }
                else
                {
                    Console.WriteLine(errorMessage);
                    return 1;
                }
            }
        }

        private static bool TryDeserializeMqpar(string path, out string errorMessage)
        {
            try
            {
                var mqpar = new DorleRaLibS.Domains.Peptides.Basic.DorleRaParams(path);
                System.Diagnostics.Debug.WriteLine(mqpar);
                errorMessage = string.Empty;
                return true;
            }
            catch (Exception e)
            {
                // The innermost exception is reported, with its message and stack trace joined by
                // a newline.
                var baseException = e.GetBaseException();
                errorMessage = string.Join("\n", baseException.Message, baseException.StackTrace);
                return false;
            }
        }

        static int RunConvert(ConvertOptions opts)
        {
            
            // When the paths are identical, the input is renamed to "<input>.bak" and read from
            // there, so creating the output cannot truncate the file being read.
            if (opts.Input.Equals(opts.Output))
            {
                // If using the same file, a backup will be used. 
                string backupInputPath = opts.Input + ".bak";
                File.Move(opts.Input, backupInputPath);
                opts.Input = backupInputPath;
            }

            // Perform the conversion. 
            using (StreamReader inputReader = File.OpenText(opts.Input))
            using (StreamWriter convertedOutput = File.CreateText(opts.Output))
            {
                Converter.Convert(inputReader, convertedOutput);
            }

            return 0;
        }
    }
}
