/*
 * Runs feature detection as one task per raw file, up to epar.Nthreads at a time. The task index
 * is passed on as the file index and parsed back in Calculation, so task i works on file i.
 */
using DorleRaLibS.Domains.Metabolites.Basic;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    /// <summary>
    /// Detects the peaks and isotope patterns of both ion modes of one raw file per task.
    /// </summary>
    internal class FeatureDetectionM : DorleRaMWorkDispatcher
    {
        private readonly Base.ExecutionParams epar;

        internal FeatureDetectionM(Base.ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal FeatureDetectionM()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // The argument order must match GetArguments: parameter file, combined folder, file
            // index, info folder.
            Features.FeatureDetectionMUtil.DetectFeatures(args[0], args[1], int.Parse(args[2]), args[3]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex, epar.InfoFolder };
        }

        protected override int Id
        {
            get { return 0; }
        }

        protected override string MessagePrefix
        {
            get { return "Feature detection"; }
        }

        /// <summary>
        /// Labels each task's progress with the name of the file it works on.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
