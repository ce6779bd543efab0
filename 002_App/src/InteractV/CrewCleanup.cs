using InteractV.Configuration;
using InteractV.Runtime.Arrest;

namespace InteractV
{
    /// <summary>
    /// The script's per-tick cleanup after transport crews: seat claims whose suspect died or
    /// vanished, and claims not taken up within a minute, are dropped.
    /// </summary>
    internal static class CrewCleanup
    {
        public static void Prune(Config config)
        {
            TransportSeatRegistry.PruneStale();
        }
    }
}
