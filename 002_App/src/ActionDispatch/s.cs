using GTA;

namespace ActionDispatch
{
    /// <summary>
    /// Hands out the standing slots of a rally ring to the peds that hold them, and tells each
    /// holding ped's status (implemented by the rally's crowd spawner).
    /// </summary>
    internal interface s
    {
        /// <summary>Claims the slot for the ped.</summary>
        void A(Ped ped, int slot);

        /// <summary>Gives the ped's slot back.</summary>
        void A(Ped ped);

        /// <summary>Marks whether the ped stands at its spot.</summary>
        void A(Ped ped, bool holding);

        /// <summary>Called every tick for a holding ped.</summary>
        void a(Ped ped);

        /// <summary>Status text of a holding ped.</summary>
        string B(Ped ped);
    }
}
