/*
 * Starts through ExternalProcess.Run in debug build mode; the overridden Function reads thread and
 * memory settings from fixed argument positions and forwards the rest.
 */
using BaseLibS.Num;
using BaseLibS.Util;

using DorleRaLibS.Base;

using Utils.Util;
using Utils;

namespace DorleRaTaskCore
{
    public class Program : ExternalProcess
    {
        public static void Main(string[] args)
        {
            ExternalProcess task = new Program();
            task.Run(args, BuildType.debug);
        }

        protected override void Function(string[] args, Responder responder)
        {
            // int.Parse throws if either argument is not an integer.
            int threads = int.Parse(args[6]);
            int maxMemory = int.Parse(args[7]);
            // Arguments from index 8 onward go on in order.
            DorleRaUtils.Run(maxMemory, threads, ArrayUtils.SubArrayFrom(args, 8), responder);
        }
    }
}
