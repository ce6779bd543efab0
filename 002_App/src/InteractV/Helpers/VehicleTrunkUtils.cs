/*
 * Tracks a trunk interaction from start to finish. It loads the open and close animation
 * dictionaries and checks whether the boot door counts as open. It works out where a ped should
 * stand behind a vehicle from its model dimensions, then plays the clip while a BootMotion object
 * opens or shuts the door after a configured lead time. It also picks the nearest parked vehicle
 * that passes a set of filters, and keeps a static map from vehicle handle to a stowed weapon hash
 * that is pruned when vehicles stop existing. A caller is expected to call RequestAnims until
 * AnimsReady is true, then BeginOpen or BeginClose, then call Update every tick until IsFinished.
 */
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Runtime;
using Support;

namespace InteractV.Helpers
{
    public static class VehicleTrunkUtils
    {
        /// <summary>
        /// Door index passed to the angle-ratio query and to the open and shut natives, so all
        /// three act on the same door.
        /// </summary>
        public const int BootDoorIndex = 5;

        public const string OpenDict = "rcmnigel3_trunk";

        public const string OpenAnim = "out_trunk_trevor";

        public const string CloseDict = "rcmepsilonism8";

        public const string CloseAnim = "bag_handler_close_trunk_walk_left";

        /// <summary>
        /// How long each clip plays, and also the time BootMotion.IsFinished waits from the start
        /// of the motion.
        /// </summary>
        public const int OpenClipMs = 2500;

        public const int CloseClipMs = 2500;

        /// <summary>
        /// A door angle ratio at or above this counts as open: 0.3 is open, 0.2 is closed.
        /// </summary>
        public const float OpenRatioThreshold = 0.25f;

        /// <summary>
        /// Gap added beyond the rear edge of the vehicle so the standing spot is clear of the
        /// bodywork.
        /// </summary>
        public const float RearStandClearance = 0.55f;

        public const float StandTolerance = 0.45f;

        /// <summary>
        /// Fallback rear extent used when the vehicle is missing, the dimension query throws, or
        /// the measured extent is 0.5 or less.
        /// </summary>
        private const float DefaultRearHalfLength = 2.4f;

        public static void RequestAnims()
        {
            Function.Call(Hash.REQUEST_ANIM_DICT, OpenDict);
            Function.Call(Hash.REQUEST_ANIM_DICT, CloseDict);
        }

        /// <summary>
        /// Both dictionaries must report loaded, so a caller can poll this after RequestAnims
        /// before starting either clip.
        /// </summary>
        public static bool AnimsReady()
        {
            return Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, OpenDict) &&
                   Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, CloseDict);
        }

        public static bool IsBootOpen(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists()) return false;
            // The door angle ratio is read fresh on each call, so a door that is still swinging
            // can read as closed.
            float ratio = Function.Call<float>(Hash.GET_VEHICLE_DOOR_ANGLE_RATIO, vehicle.Handle, BootDoorIndex);
            return ratio >= OpenRatioThreshold;
        }

        /// <summary>
        /// The result is negative because local Y points forward. A rear extent of 2.1 gives -(2.1
        /// + 0.55) = -2.65, which is meant to be passed to StandingSpot.
        /// </summary>
        public static float RearStandOffset(Vehicle vehicle)
        {
            return -(RearHalfLength(vehicle) + RearStandClearance);
        }

        /// <summary>
        /// Takes the Y of the model's minimum corner from GET_MODEL_DIMENSIONS and negates it to
        /// get the distance from the origin to the rear.
        /// </summary>
        private static float RearHalfLength(Vehicle v)
        {
            if (v == null || !v.Exists()) return DefaultRearHalfLength;
            try
            {
                OutputArgument mn = new OutputArgument();
                OutputArgument mx = new OutputArgument();
                Function.Call(Hash.GET_MODEL_DIMENSIONS, v.Model.Hash, mn, mx);
                Vector3 min = mn.GetResult<Vector3>();
                float half = -min.Y; // rear extent in front-positive Y
                // An extent of 0.5 or less is treated as an unusable reading and replaced by the
                // default.
                return half > 0.5f ? half : DefaultRearHalfLength;
            }
            catch
            {
                return DefaultRearHalfLength;
            }
        }

        public static Vector3 StandingSpot(Vehicle vehicle, float behindOffset)
        {
            // GetOffsetPosition turns a vehicle-local offset into a world position, so the spot
            // follows the vehicle's heading.
            return vehicle.GetOffsetPosition(new Vector3(0.0f, behindOffset, 0.0f));
        }

        public static BootMotion BeginOpen(Ped ped, Vehicle vehicle)
        {
            // The clip starts at once, but the door does not move until BootMotion.Update passes
            // the configured open lead.
            ClearForBootAnim(ped, vehicle, OpenDict, OpenAnim, OpenClipMs);
            return new BootMotion(vehicle, true);
        }

        public static BootMotion BeginClose(Ped ped, Vehicle vehicle, string animName = null)
        {
            // A null or empty name falls back to CloseAnim. The dictionary stays CloseDict, so an
            // override must name a clip inside that dictionary.
            string anim = string.IsNullOrEmpty(animName) ? CloseAnim : animName;
            ClearForBootAnim(ped, vehicle, CloseDict, anim, CloseClipMs);
            return new BootMotion(vehicle, false);
        }

        /// <summary>
        /// Returns without doing anything for a missing or dead ped or a missing vehicle. The
        /// caller still receives a BootMotion, which will drive the door on its own.
        /// </summary>
        private static void ClearForBootAnim(Ped ped, Vehicle vehicle, string dict, string name, int durationMs)
        {
            if (ped == null || !ped.Exists() || ped.IsDead) return;
            if (vehicle == null || !vehicle.Exists()) return;

            // Turns the ped to the vehicle's heading so the clip plays facing the same way as the
            // car. ClearAll comes next so the ped's current task cannot override the animation.
            ped.Heading = vehicle.Heading;
            ped.Task.ClearAll();

            // Plays with blend-in 4, blend-out -4 and the clip's fixed duration, with flag 0 and
            // no start offset.
            Function.Call(Hash.TASK_PLAY_ANIM, ped.Handle, dict, name,
                4f, -4f, durationMs, 0, 0f, false, false, false);
        }

        public static Vehicle FindSearchableVehicle(Vector3 from, float radius, Config config)
        {
            // Returns the parked, searchable vehicle closest to the given point by straight-line
            // distance, or null when nothing qualifies.
            Vehicle[] nearby = PedQuery.GetNearbyVehicles(from, radius);
            if (nearby == null) return null;

            Ped player = Game.Player.Character;
            Vehicle playerVehicle = (player != null && player.Exists() && player.IsInVehicle())
                ? player.CurrentVehicle
                : null;

            Vehicle best = null;
            float bestDist = float.MaxValue;

            foreach (Vehicle v in nearby)
            {
                if (!IsSearchableParkedVehicle(v)) continue;
                // The vehicle the player is sitting in is compared by handle and left out, so it
                // is never chosen.
                if (playerVehicle != null && v.Handle == playerVehicle.Handle) continue;
                float d = from.DistanceTo(v.Position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = v;
                }
            }

            return best;
        }

        /// <summary>
        /// Rejects a vehicle that is missing or dead, in the emergency class, moving faster than
        /// 1.5, failing the native check by hash, lacking the named bone, or that has a live
        /// driver.
        /// </summary>
        public static bool IsSearchableParkedVehicle(Vehicle v)
        {
            if (v == null || !v.Exists() || v.IsDead) return false;
            if (v.ClassType == VehicleClass.Emergency) return false;
            if (v.Speed > 1.5f) return false;
            if (Function.Call<bool>((Hash)0x28D3FED7190D3A0B, v.Handle)) return false;
            // GET_ENTITY_BONE_INDEX_BY_NAME returns -1 when the model lacks the bone, so those
            // models are excluded.
            if (Function.Call<int>(Hash.GET_ENTITY_BONE_INDEX_BY_NAME, v.Handle, Localization.StringTable.aRK()) == -1) return false;

            Ped driver = v.GetPedOnSeat(VehicleSeat.Driver);
            if (driver != null && driver.Exists() && !driver.IsDead) return false;

            return true;
        }

        // Stowed weapon hashes, keyed by vehicle handle.
        private static readonly Dictionary<int, uint> StowedWeapons = new Dictionary<int, uint>();

        /// <summary>
        /// Carries one open or close action. The door native fires once, after the lead time;
        /// IsFinished then waits until the full clip duration has passed since construction.
        /// </summary>
        public sealed class BootMotion
        {
            private readonly Vehicle _vehicle;

            private readonly bool _isOpen;

            private readonly int _startedAt;

            /// <summary>
            /// Set as soon as the lead time has elapsed, even if the vehicle has gone, so Update
            /// never issues the command a second time.
            /// </summary>
            private bool _doorCommanded;

            internal BootMotion(Vehicle vehicle, bool isOpen)
            {
                _vehicle = vehicle;
                _isOpen = isOpen;
                _startedAt = Game.GameTime;
            }

            public bool IsFinished
            {
                get
                {
                    // If Update is never called, the flag stays false and the motion never reports
                    // finished.
                    if (!_doorCommanded) return false;
                    int dur = _isOpen ? OpenClipMs : CloseClipMs;
                    // An open motion started at 10000 reports finished from 12500 onward, provided
                    // the door command has already been issued.
                    return Game.GameTime - _startedAt >= dur;
                }
            }

            public void Update()
            {
                if (_doorCommanded) return;

                // The lead time is read from StateTuning on every Update until the command fires,
                // so tuning changes take effect for a motion that is already running.
                int lead = StateTuning.GetInt(_isOpen
                    ? InteractVStrings.ConfigKeyTrunkOpenLead
                    : InteractVStrings.ConfigKeyTrunkCloseLead);
                // With a lead of 800 and a start at 10000, the first Update at or after 10800
                // issues the door command.
                if (Game.GameTime - _startedAt < lead) return;

                _doorCommanded = true;
                if (_vehicle == null || !_vehicle.Exists()) return;

                if (_isOpen)
                {
                    Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, _vehicle.Handle, BootDoorIndex, false, false);
                }
                else
                {
                    Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, _vehicle.Handle, BootDoorIndex, false);
                }
            }
        }

        /// <summary>
        /// Storing again for the same vehicle overwrites the earlier hash; a hash of zero is
        /// ignored.
        /// </summary>
        public static void StowWeapon(Vehicle vehicle, uint weaponHash)
        {
            if (vehicle == null || !vehicle.Exists() || weaponHash == 0) return;
            StowedWeapons[vehicle.Handle] = weaponHash;
        }

        /// <summary>
        /// Consumes the entry: a successful take removes it, so a second call for the same vehicle
        /// returns false. On false, weaponHash is 0.
        /// </summary>
        public static bool TakeStowedWeapon(Vehicle vehicle, out uint weaponHash)
        {
            weaponHash = 0;
            if (vehicle == null || !vehicle.Exists()) return false;
            if (!StowedWeapons.TryGetValue(vehicle.Handle, out weaponHash)) return false;
            StowedWeapons.Remove(vehicle.Handle);
            return true;
        }

        public static void PruneDeadEntries(Config config = null)
        {
            if (StowedWeapons.Count == 0) return;

            // Dead handles are collected first and removed afterward, because removing from a
            // Dictionary while enumerating it throws.
            List<int> dead = new List<int>();
            foreach (KeyValuePair<int, uint> kv in StowedWeapons)
            {
                Entity ent = Entity.FromHandle(kv.Key);
                Vehicle v = ent as Vehicle;
                if (v == null || !v.Exists()) dead.Add(kv.Key);
            }
            foreach (int h in dead) StowedWeapons.Remove(h);

            // A log line is written only when at least one entry was removed.
            if (dead.Count > 0)
            {
                DebugUtils.LogDetailed(config,
                    string.Format(InteractVStrings.TrunkStowedWeaponPruned, dead.Count));
            }
        }
    }
}
