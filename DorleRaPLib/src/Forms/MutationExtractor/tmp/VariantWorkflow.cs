/*
 * Builds and runs a three-stage variant pipeline: extraction, then merging, then annotation, each
 * as a work dispatcher sharing one parameter file and info folder.
 */
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.WorkNgs;
using QueueingSystem;
using System.Collections.Generic;

namespace DorleRaPLib.Forms.MutationExtractor.tmp
{
    public static class VariantWorkflow
    {
        public static void Run(int nThreads, string paramFile, string infoFolder, string[] filenames) {
            var calculationType = Utils.BuildType.calculationType;
            // The calculation type comes from the build settings, and the dotNetCore and profile
            // flags are both passed as false.
            var jobs = GetAllJobs(nThreads, paramFile, infoFolder, filenames, calculationType, false, false);
            foreach (var dispatcher in jobs) {
                // Dispatchers are started one at a time in list order.
                dispatcher.Start();
            }
        }

        public static List<WorkDispatcher> GetAllJobs(int nThreads, string paramFile, string infoFolder,
            string[] filenames, CalculationType calculationType, bool dotNetCore, bool profile){
            // Only extraction receives the thread count and input files; merging and annotation
            // work from the parameter file and info folder alone.
            var jobs = new List<WorkDispatcher>()
            {
                new VariantExtraction(paramFile, nThreads, filenames, infoFolder, calculationType, dotNetCore, profile),
                new VariantMerge(paramFile, infoFolder, calculationType, dotNetCore, profile),
                new VariantAnnotation(paramFile, infoFolder, calculationType, dotNetCore, profile)
            };
            return jobs;
        }
    }

}
