/*
 * Names the two ways a plugin can work: on a whole mzXML file or on one spectrum at a time.
 */
namespace DeconPluginLib
{
    public enum DeconvolutionPluginType
    {
        FullXml,
        SingleSpectra,
    }
}
