using System.Collections.Generic;
using GTA;
using GTA.Math;

namespace InteractV.Models
{
    /// <summary>
    /// Shared state of a conquest crew gathering around its leader before the march: the phase
    /// and when it began, the crew, and the one hug that may be pending or playing. The fields
    /// are public and are changed by the gathering logic and its states.
    /// </summary>
    internal sealed class ConquestAssembleSession
    {
        public ConquestAssemblePhase Phase;

        public int StartedAt;

        public int PhaseStartedAt;

        public Ped Leader;

        public List<Ped> Members = new List<Ped>();

        /// <summary>
        /// While set, the leader looks at this ped (the player during the proposal) instead of
        /// the crew.
        /// </summary>
        public Ped ProposalLookOverride;

        public bool HugInProgress;

        public Ped PendingHugger;

        public Ped PendingHugTarget;

        /// <summary>
        /// Gathering slot of the pending hugger, so it returns to the same spot afterwards.
        /// </summary>
        public int HuggerSlotIndex;

        public int LastHugAt;
    }

    /// <summary>
    /// Shared state of a conquest crew marching to its target: the leader and members, the
    /// destination and how close counts as arrived, and when anyone last spoke.
    /// </summary>
    internal sealed class ConquestMarchContext
    {
        public Ped Leader;

        public List<Ped> Members = new List<Ped>();

        public Vector3 Destination;

        public float ArrivalDistance;

        public int LastGlobalSpeechAt;
    }
}
