using System.Collections.Generic;
using ActionDispatch;
using GTA;
using InteractV.Configuration;
using InteractV.Helpers;

namespace App.Reporting
{
    /// <summary>
    /// Which officer holds which role in a scene step: each ped may hold one hold per rank, each
    /// against a target handle (0 when the role has no target). A ped with any hold counts as
    /// assigned.
    /// </summary>
    internal sealed class PedAssignmentTable
    {
        private readonly Config config;
        private readonly Dictionary<int, Dictionary<Mode2, int>> holds = new Dictionary<int, Dictionary<Mode2, int>>();

        public PedAssignmentTable(Config config)
        {
            this.config = config;
        }

        /// <summary>
        /// Gives the ped the rank against the target, replacing any target it held at that rank.
        /// </summary>
        public void Assign(Ped ped, Mode2 rank, int targetHandle)
        {
            if (ped == null)
            {
                return;
            }

            if (!holds.TryGetValue(ped.Handle, out Dictionary<Mode2, int> ranks))
            {
                ranks = new Dictionary<Mode2, int>();
                holds[ped.Handle] = ranks;
            }

            ranks[rank] = targetHandle;
            DebugUtils.Log(config, $"[Assign] [{ped.Handle}] {rank} -> [{targetHandle}]");
        }

        /// <summary>
        /// Drops the ped's hold at the rank; a null rank drops every hold of the ped.
        /// </summary>
        public void SetMode(Ped ped, Mode2? rank)
        {
            if (ped == null || !holds.TryGetValue(ped.Handle, out Dictionary<Mode2, int> ranks))
            {
                return;
            }

            if (rank.HasValue)
            {
                ranks.Remove(rank.Value);
            }
            else
            {
                ranks.Clear();
            }

            if (ranks.Count == 0)
            {
                holds.Remove(ped.Handle);
            }
        }

        /// <summary>
        /// Drops the ped's hold at the rank.
        /// </summary>
        public void Release(Ped ped, Mode2 rank)
        {
            SetMode(ped, rank);
        }

        public bool IsAssigned(Ped ped)
        {
            return ped != null && holds.ContainsKey(ped.Handle);
        }

        /// <summary>
        /// Drops every hold, when the step ends.
        /// </summary>
        public void Clear()
        {
            holds.Clear();
        }
    }
}
