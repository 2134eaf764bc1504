using System.Reflection;

// The engine's version, which the parameter files it writes carry and which picks the reader
// layout when they are read again (files of 1.6.3 and later are read as elements).
[assembly: AssemblyVersion("2.0.0.0")]
