/*
 * Writes deconvolved spectra into one mzXML file per plugin and suffix, and saves and loads
 * isotopic clusters as numbered binary chunk files. SpectrumWriter opens each output file on its
 * first spectrum and writes the header. It records where each scan line starts, and Close appends
 * a footer built from those offsets. Cluster chunks are read back from index 0 upward until the
 * first missing index, and ReadMetaClusters groups the loaded clusters by ChargeStateCluster.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using BaseLibS.Ms;
using DeconPluginLib;
using Newtonsoft.Json;

namespace DorleRaLibS.Domains.TopDown.Data {
    public class DeconvolutionData {
        public class SpectrumWriter {
            private readonly string _directory;
            private readonly double _totalStartTime;
            private readonly double _totalEndTime;
            /// <summary>
            /// Maps each full output path to its stream, its writer and the byte offsets at which
            /// its scan lines start; the dictionary itself is the lock for adding entries.
            /// </summary>
            private Dictionary<string, (FileStream, StreamWriter, List<long>)> _outputFiles = new Dictionary<string, (FileStream, StreamWriter, List<long>)>();

            public SpectrumWriter(string directory, double totalStartTime, double totalEndTime) {
                _directory = directory;
                _totalStartTime = totalStartTime;
                _totalEndTime = totalEndTime;
            }

            public void WriteSpectrum(string pluginName, int scanNum, double retentionTime, double[] massToCharge, double[] intensities, string suffix) {
                var fileName = Path.Combine(_directory, MassSpectrumFileName(pluginName, suffix));
                (FileStream, StreamWriter, List<long>) output;
                // Under this lock each path is opened and given its header once, even when several
                // threads write to the same plugin; CreateNew throws if the file already exists on
                // disk.
                lock (_outputFiles) {
                    if (!_outputFiles.TryGetValue(fileName, out output)) {
                        var fileStream = File.Open(fileName, FileMode.CreateNew);
                        var tw = new StreamWriter(fileStream);
                        tw.WriteLine(MzXmlWriter.XmlHeader(_totalStartTime, _totalEndTime));
                        tw.Flush();
                        output = (fileStream, tw, new List<long>());
                        _outputFiles.Add(fileName, output);
                    }
                }

                // Locking the writer keeps lines from different threads from mixing within one
                // file, while different files can still be written in parallel.
                lock (output.Item2) {
                    var writer = output.Item2;

                    // Every write is followed by Flush, so the stream position equals the bytes
                    // written so far and marks where this scan's line begins.
                    output.Item3.Add(output.Item1.Position);
                    writer.WriteLine(MzXmlWriter.ToXmlLine(massToCharge, intensities, scanNum, retentionTime, 1e-07));
                    writer.Flush();
                }
            }

            /// <summary>
            /// Call after the last WriteSpectrum; each file gets a footer with its scan count and
            /// line offsets before its stream is closed.
            /// </summary>
            public void Close() {
                foreach (var outputFiles in _outputFiles.Values) {
                    lock (outputFiles.Item2) {
                        outputFiles.Item2.WriteLine(MzXmlWriter.XmlFooter(outputFiles.Item3.Count,
                            outputFiles.Item3.ToArray()));
                        outputFiles.Item2.Flush();
                    }
                    outputFiles.Item1.Close();
                }
            }
        }

        private const string binExt = ".ser";
        private const string jsonExt = ".json";
        /// <summary>
        /// The index is padded to four digits: plugin "X" with index 7 gives "IsotopicClusters
        /// [X]_0007.ser".
        /// </summary>
        public static string IsotopicClusterFileName(string pluginName, int index) => "IsotopicClusters [" + pluginName + "]_" + index++.ToString("D4") + binExt;
        /// <summary>
        /// For example, plugin "X" with suffix "_a" gives "02-Deconvolution [X]_a.mzXML".
        /// </summary>
        public static string MassSpectrumFileName(string pluginName, string suffix) => "02-Deconvolution [" + pluginName + "]" + suffix + ".mzXML";

        /// <summary>
        /// FileMode.Create overwrites an existing chunk with the same index; the optional JSON copy
        /// is written under the same name plus ".json", which the reader does not match.
        /// </summary>
        public static void SerializeIsotopicFeatures(string directory, string pluginName, int index, List<IsotopicCluster>features, bool jsonToo) {
            var fileName = Path.Combine(directory,IsotopicClusterFileName(pluginName, index));
            var file = new FileStream(fileName, FileMode.Create);
            var bf = new BinaryFormatter();
            try {
                bf.Serialize(file, features.ToArray());
            }
            catch (SerializationException) {
                throw;
            }
            finally {
                file.Close();
            }
            if (jsonToo) {
                fileName += jsonExt;
                File.WriteAllText(fileName, JsonConvert.SerializeObject(features));
            }
        }

        /// <summary>
        /// The suffix argument is passed on as the plugin name; clusters keep their file order
        /// within each group.
        /// </summary>
        public static MetaCluster[] ReadMetaClusters(string directory, string suffix) {
            var isotopicFeatures = ReadIsotopicFeatures(directory, suffix);
            var metaClusterDict = new Dictionary<int, MetaCluster>();
            foreach (var f in isotopicFeatures) {
                
                if (!metaClusterDict.ContainsKey(f.ChargeStateCluster))
                    metaClusterDict.Add(f.ChargeStateCluster, new MetaCluster
                    {
                        Id = f.ChargeStateCluster,
                        IsotopicClusters = new List<IsotopicCluster>()
                    });
                metaClusterDict[f.ChargeStateCluster].IsotopicClusters.Add(f);
            }

            return metaClusterDict.Values.ToArray();
        }

        public static List<IsotopicCluster> ReadIsotopicFeatures(string directory, string pluginName) {
            var result = new List<IsotopicCluster>();
            // The names are matched as exact strings, and both sides are built from the same
            // directory. Reading stops at the first gap: with chunks 0000 and 0002 but no 0001,
            // only 0000 is read. With no chunks the result is an empty list.
            var files = Directory.GetFiles(directory);
            var i = 0;
            while (true) {
                var name = Path.Combine(directory, IsotopicClusterFileName(pluginName, i));
                if(name == null || !files.Contains(name))
                    break;
                IsotopicCluster[] features = null;
                var file = new FileStream(name, FileMode.Open);
                try {
                    // The binder limits which types the formatter may create from the file.
                    var bf = new BinaryFormatter { Binder = new IsotopicClusterBinder() };
                    features = (IsotopicCluster[])bf.Deserialize(file);
                }
                catch (SerializationException) {
                    throw;
                }
                finally {
                    file.Close();
                }

                result.AddRange(features);
                i++;
            }

            return result;
        }

        /// <summary>
        /// Admits only the types SerializeIsotopicFeatures writes, so a cluster file placed in the
        /// raw data folder cannot make the formatter create objects of any other type.
        /// </summary>
        private sealed class IsotopicClusterBinder : SerializationBinder {
            private static readonly Type[] admittedTypes = { typeof(IsotopicCluster[]), typeof(IsotopicCluster), typeof(double[]) };

            /// <summary>
            /// Matching uses the full type name only and ignores the assembly name; any other type
            /// throws, and the exception aborts the whole read.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName) {
                foreach (var type in admittedTypes) {
                    if (type.FullName == typeName) return type;
                }
                throw new SerializationException("Type not allowed in an isotopic cluster file: " + typeName);
            }
        }
    }


}
