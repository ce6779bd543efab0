/*
 * Gets a ped out of a vehicle and facing a threat ped once that threat is detected. OnEnter
 * disarms and pacifies every living non-player occupant of the ped's vehicle, puts the passengers
 * other than the ped and the driver into a hands-up pose, and sets an initial safe time. Process
 * ends the state if the threat no longer exists. Otherwise it waits in phase 1 until a distance or
 * cover test detects the threat, which latches threatDetected. Phase 2 first stops a moving
 * vehicle the ped is driving, then orders a single exit, and once on foot turns the ped toward the
 * threat every 2 seconds. The state finishes once the ped is on foot after the safe time, or at
 * the Duration timeout, when a still-seated ped is warped out.
 */
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions
{
    internal class EvictFromVehicleState : StateBase
    {
        /// <summary>
        /// Process ends the state only when this is null or no longer exists, and it does not check
        /// whether the threat is dead.
        /// </summary>
        private readonly Ped threat;
        private readonly Config config;
        /// <summary>
        /// Latches true, so the phase 1 detection test never runs again once it has passed.
        /// </summary>
        private bool threatDetected;
        /// <summary>
        /// Keeps LeaveVehicle to a single order, since the ped still counts as in the vehicle while
        /// it climbs out.
        /// </summary>
        private bool leaveOrdered;
        /// <summary>
        /// Reset to 1500 ms after detection: with detection at 20000 ms, the state can finish on
        /// the first on-foot tick after 21500 ms.
        /// </summary>
        private int safeTime;
        /// <summary>
        /// Zero at start, so the first on-foot tick turns the ped toward the threat immediately.
        /// </summary>
        private int nextFaceTime;

        public EvictFromVehicleState(Ped ped, int duration, Ped threat, Config config) : base(ped, duration)
        {
            this.threat = threat;
            this.config = config;
        }

        public override string DisplayName => StringTable.GetString11984();
        public override Color DebugColor => Color.Orange;

        public override void OnEnter()
        {
            Status = StringTable.GetString11985();
            // Provisional value, which is overwritten when the threat is detected.
            safeTime = Game.GameTime + 1500;

            // Disable combat for every occupant if in a vehicle
            if (Ped.IsInVehicle())
            {
                Vehicle vehicle = Ped.CurrentVehicle;
                DebugUtils.Log(config, string.Format(StringTable.GetString11986(), vehicle.Handle));
                // The loop also covers the ped itself and the driver, so they are disarmed as
                // well; only the other occupants get the vehicle action and hands-up tasks.
                foreach (var occupant in vehicle.Occupants)
                {
                    if (occupant != null && occupant.Exists() && occupant.IsAlive && !occupant.IsPlayer)
                    {
                        Function.Call(Hash.SET_PED_COMBAT_ABILITY, occupant.Handle, 0);
                        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, occupant.Handle, 46, true);
                        Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, occupant.Handle, 0, false);
                        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, occupant.Handle, true);
                        occupant.Weapons.RemoveAll();
                        Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, occupant.Handle, false);
                        Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, occupant.Handle, 0);
                        Function.Call(Hash.SET_PED_COMBAT_RANGE, occupant.Handle, 0);
                        if (occupant != Ped && occupant != vehicle.Driver)
                        {
                            Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, occupant.Handle, vehicle.Handle, 1, -1);
                            Function.Call(Hash.TASK_HANDS_UP, occupant.Handle, -1, 0, -1, false);
                        }
                        DebugUtils.Log(config, string.Format(StringTable.GetString11987(), occupant.Handle, occupant == Ped));
                    }
                }
            }
        }

        public override void Process()
        {
            if (threat == null || !threat.Exists())
            {
                IsDone = true;
                return;
            }

            float distance = Ped.Position.DistanceTo(threat.Position);

            // Phase 1: Detect threat (in vehicle, close, or from cover)
            if (!threatDetected)
            {
                // An on-foot threat counts within 15 units, but a threat in a vehicle only within
                // 8: a threat 12 units away is detected on foot, but in a car only if the cover
                // test passes.
                bool threatNearby = !threat.IsInVehicle() && distance < 15f;
                bool threatApproaching = threat.IsInVehicle() && distance < 8f;
                bool threatFromCover = threat.IsAimingFromCover ||
                    Function.Call<bool>((Hash)0xB0760331C7AA4155, threat.Handle, 4);

                if (threatNearby || threatApproaching || threatFromCover)
                {
                    threatDetected = true;
                    PedSpeech.PlaySpeech(Ped, StringTable.SharedSpeechLine(), StringTable.SpeechParameters());
                    Status = StringTable.GetString11988();
                    // Restarts the 1500 ms window from the moment of detection rather than from
                    // entry.
                    safeTime = Game.GameTime + 1500;
                }
                else
                {
                    Status = string.Format(StringTable.GetString11989(), distance);
                    // Returning here also skips the timeout check below, so the state keeps
                    // running for as long as the threat goes undetected.
                    return;
                }
            }

            // Phase 2: Leave the vehicle, or face the threat on foot
            if (threatDetected)
            {
                if (Ped.IsInVehicle())
                {
                    Vehicle vehicle = Ped.CurrentVehicle;
                    Status = StringTable.GetString11990();

                    // Stop the vehicle first if this ped is driving it and it is moving.
                    if (vehicle.Speed > 1f && vehicle.Driver == Ped)
                    {
                        Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, Ped.Handle, vehicle.Handle, 27, 2000);
                        vehicle.Speed = 0f;
                        return;
                    }

                    if (!leaveOrdered)
                    {
                        Ped.Task.LeaveVehicle(vehicle, LeaveVehicleFlags.None);
                        leaveOrdered = true;
                        Status = StringTable.ExitingVehicleStatus();
                    }
                }
                else
                {
                    Status = StringTable.GetString11991();

                    // Turn to threat on foot
                    if (Ped.IsWalking || Ped.IsRunning)
                    {
                        Ped.Task.ClearAll();
                    }
                    if (Game.GameTime > nextFaceTime)
                    {
                        PedUtils.Face(Ped, threat);
                        nextFaceTime = Game.GameTime + 2000;
                    }
                }
            }

            // Check if safe
            if (threatDetected && !Ped.IsInVehicle() && Game.GameTime > safeTime)
            {
                Status = StringTable.GetString11992();
                IsDone = true;
            }

            // Timeout
            if (Game.GameTime - StartTime > Duration)
            {
                if (Ped.IsInVehicle())
                {
                    Ped.Task.LeaveVehicle(Ped.CurrentVehicle, LeaveVehicleFlags.WarpOut);
                }
                IsDone = true;
            }
        }
    }
}
