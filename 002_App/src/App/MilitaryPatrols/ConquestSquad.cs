using System.Collections.Generic;
using GTA;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// One vehicle squad of a conquest mission: its vehicle, its driver (who leads the squad), the
    /// passengers and the squad's place in the mission's queue. The other names the mission code
    /// uses for these (Leader, SpawnedPed, Members, SpawnedVehicle, SquadIndex, ...) read and write
    /// the same values.
    /// </summary>
    internal sealed class ConquestSquad
    {
        public Vehicle Vehicle;

        /// <summary>
        /// The driver leads the squad. A field, so callers can pass it by reference.
        /// </summary>
        public Ped Driver;

        /// <summary>
        /// Starts as an empty list, so callers can add without a null check.
        /// </summary>
        public List<Ped> Passengers = new List<Ped>();

        public Blip Blip;

        /// <summary>
        /// Position in the mission's queue, given when the squad is added; the lead vehicle is 0.
        /// </summary>
        public int QueueIndex;

        public bool IsArrived;

        public Ped Leader
        {
            get { return Driver; }
            set { Driver = value; }
        }

        public Ped SpawnedPed
        {
            get { return Driver; }
            set { Driver = value; }
        }

        /// <summary>
        /// The passengers. Setting it replaces the list itself, so the squad then shares it with
        /// whoever handed it over.
        /// </summary>
        public List<Ped> Members
        {
            get { return Passengers; }
            set { Passengers = value ?? new List<Ped>(); }
        }

        public Vehicle SpawnedVehicle
        {
            get { return Vehicle; }
            set { Vehicle = value; }
        }

        public int Index => QueueIndex;

        public int SquadIndex => QueueIndex;

        /// <summary>
        /// Yields the driver, then each passenger. Nothing is filtered: missing, dead or repeated
        /// peds are yielded as stored, except a null driver.
        /// </summary>
        public IEnumerable<Ped> EnumeratePeds()
        {
            if (Driver != null)
            {
                yield return Driver;
            }

            foreach (Ped passenger in Passengers)
            {
                yield return passenger;
            }
        }
    }
}
