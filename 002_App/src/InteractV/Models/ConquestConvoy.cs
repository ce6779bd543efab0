using System.Collections.Generic;
using GTA;
using GTA.Math;
using InteractV.Runtime;

namespace InteractV.Models
{
    /// <summary>
    /// One vehicle of a conquest convoy: its driver, the crew it picks up and seats, the seat kept
    /// for the player and the progress and stuck tracking of its drive.
    /// </summary>
    public class ConquestConvoyVehicleSlot
    {
        public Vehicle Vehicle;
        public Ped Driver;
        /// <summary>Crew riding as passengers; index-aligned with OccupantSeats.</summary>
        public List<Ped> Occupants = new List<Ped>();
        public List<VehicleSeat> OccupantSeats = new List<VehicleSeat>();
        /// <summary>True for the one slot that keeps a seat free for the player.</summary>
        public bool ReservesPlayerSeat;
        public VehicleSeat PlayerSeat = VehicleSeat.None;
        /// <summary>A vehicle found near the crew rather than spawned for it.</summary>
        public bool IsNearbyVehicle;
        public Vector3 PickupPosition;
        public Blip PickupBlip;
        /// <summary>The vehicle has reached its pickup position.</summary>
        public bool HasArrived;
        /// <summary>The vehicle could not reach its pickup position and was given up on.</summary>
        public bool GaveUp;
        public bool BoardingStarted;
        public int BoardingDeadline;
        /// <summary>Driver and every living occupant are seated.</summary>
        public bool IsReady;
        /// <summary>Machines running the driver's and occupants' boarding states.</summary>
        public List<PedStateMachine> BoardingMachines = new List<PedStateMachine>();
        public Vector3 LastPos;
        /// <summary>Game time LastPos was taken; 0 before the first sample.</summary>
        public int LastPosTime;
        public int LastDriveCommandTime;
        public int StuckRetries;
    }

    /// <summary>
    /// A conquest convoy in progress: its vehicles, the pickup and boarding deadlines, and whether
    /// it drives the player, follows the player or falls back to marching on foot.
    /// </summary>
    public class ConquestVehicleConvoyContext
    {
        public List<ConquestConvoyVehicleSlot> Slots = new List<ConquestConvoyVehicleSlot>();
        public Vector3 Destination;
        public Vector3 PickupCenter;
        public int PickupDeadline;
        public bool PickupArrived;
        public bool PickupGreetingPlayed;
        public int NextPickupHornTime;
        public bool WaitingForPlayer;
        /// <summary>Machines of the crew waiting on foot, keyed by ped handle.</summary>
        public Dictionary<int, PedStateMachine> WaitMachines = new Dictionary<int, PedStateMachine>();
        /// <summary>0 when no boarding wait is running.</summary>
        public int BoardDeadline;
        public bool Driving;
        public bool FollowingPlayer;
        /// <summary>The player sits in one of the convoy's vehicles.</summary>
        public bool PlayerRideAlong;
        public Vehicle PlayerLeadVehicle;
        public bool FallingBackToMarch;
        /// <summary>Machines of the crew leaving the vehicles at the destination.</summary>
        public List<PedStateMachine> ExitMachines = new List<PedStateMachine>();
    }
}
