using GTA;

namespace ActionDispatch
{
    /// <summary>
    /// Hands out the standing slots of a rally ring to the peds that hold them, and tells each
    /// holding ped's status (implemented by the rally's crowd spawner).
    /// </summary>
    internal interface IRallySlots
    {
        /// <summary>Claims the slot for the ped.</summary>
        void ClaimSlot(Ped ped, int slot);

        /// <summary>Gives the ped's slot back.</summary>
        void ReleaseSlot(Ped ped);

        /// <summary>Marks whether the ped stands at its spot.</summary>
        void SetHolding(Ped ped, bool holding);

        /// <summary>Called every tick for a holding ped.</summary>
        void TickHolding(Ped ped);

        /// <summary>Status text of a holding ped.</summary>
        string GetHoldingStatus(Ped ped);
    }
}
