using System.Collections.Generic;
using GTA;
using InteractV.Configuration;
using InteractV.Helpers;

namespace App.Reporting
{
    /// <summary>
    /// Keeps the rally ring of a scene step: which ped holds which slot, which of them stand at
    /// their spot, and the status each shows while holding. One instance is shared by every rally
    /// follower of a runner.
    /// </summary>
    internal sealed class CrowdSpawner : ActionDispatch.IRallySlots
    {
        private readonly Config config;
        private readonly Dictionary<int, int> slotByHandle = new Dictionary<int, int>();
        private readonly HashSet<int> holdingHandles = new HashSet<int>();
        private readonly Dictionary<int, int> heldSince = new Dictionary<int, int>();

        public CrowdSpawner(Config config)
        {
            this.config = config;
        }

        /// <summary>Claims the slot for the ped; a later claim by the same ped replaces it.</summary>
        public void ClaimSlot(Ped ped, int slot)
        {
            if (ped == null)
            {
                return;
            }

            slotByHandle[ped.Handle] = slot;
            DebugUtils.Log(config, $"[Rally] [{ped.Handle}] claims slot {slot}");
        }

        /// <summary>Gives the ped's slot back.</summary>
        public void ReleaseSlot(Ped ped)
        {
            if (ped == null)
            {
                return;
            }

            slotByHandle.Remove(ped.Handle);
            holdingHandles.Remove(ped.Handle);
            heldSince.Remove(ped.Handle);
        }

        /// <summary>Marks whether the ped stands at its spot.</summary>
        public void SetHolding(Ped ped, bool holding)
        {
            if (ped == null)
            {
                return;
            }

            if (holding)
            {
                if (holdingHandles.Add(ped.Handle))
                {
                    heldSince[ped.Handle] = Game.GameTime;
                }
            }
            else
            {
                holdingHandles.Remove(ped.Handle);
                heldSince.Remove(ped.Handle);
            }
        }

        /// <summary>
        /// Called every tick for a holding ped: drops rally members that no longer exist, so the
        /// ring count only holds peds still on scene.
        /// </summary>
        public void TickHolding(Ped ped)
        {
            List<int> gone = null;
            foreach (int handle in slotByHandle.Keys)
            {
                Entity entity = Entity.FromHandle(handle);
                if (entity == null || !entity.Exists() || entity.IsDead)
                {
                    (gone ?? (gone = new List<int>())).Add(handle);
                }
            }

            if (gone == null)
            {
                return;
            }

            foreach (int handle in gone)
            {
                slotByHandle.Remove(handle);
                holdingHandles.Remove(handle);
                heldSince.Remove(handle);
            }
        }

        /// <summary>Status of a holding ped: its slot, how many stand in place, and for how long.</summary>
        public string GetHoldingStatus(Ped ped)
        {
            if (ped == null || !slotByHandle.TryGetValue(ped.Handle, out int slot))
            {
                return string.Empty;
            }

            int seconds = heldSince.TryGetValue(ped.Handle, out int since) ? (Game.GameTime - since) / 1000 : 0;
            return string.Format("Rally {0} ({1}/{2} in place, {3}s)", slot + 1, holdingHandles.Count, slotByHandle.Count, seconds);
        }

        /// <summary>Forgets every slot, when the runner releases its peds.</summary>
        public void ClearSlots()
        {
            slotByHandle.Clear();
            holdingHandles.Clear();
            heldSince.Clear();
        }
    }
}
