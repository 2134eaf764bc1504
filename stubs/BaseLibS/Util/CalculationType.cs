// Stand-in for the outside library's choice of where a work dispatcher runs its tasks.
namespace BaseLibS.Util {
    public enum CalculationType {
        /// <summary>Each task runs in a separate process.</summary>
        ExternalProcess,
        /// <summary>Tasks run one after the other in the calling thread.</summary>
        Local,
        /// <summary>Tasks run on threads of the calling process.</summary>
        Thread
    }
}
