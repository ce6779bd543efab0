/*
 * Drives a gang ped through three phases: a delegated ground-weapon search, a one-time weapon
 * switch, and an attack. Process dispatches on phase. The search phase forwards each tick to a
 * StateSearchBody until it reports done, then exits and drops it. Equipping always moves the phase
 * to Engaging, which runs on the next Process call and ends the state on its first run, whatever
 * target it finds. OnExit exits a search body still held and clears the ped's tasks unless combat
 * was started.
 */
namespace Interactions
{
    using InteractV.Runtime;
    using Support;
    using InteractV.Configuration;
    using InteractV.Enums;
    using GTA;
    using GTA.Math;

    /// <summary>
    /// Gang state.
    ///
    /// Behavior:
    /// - Search for a dropped weapon nearby and pick it up if found.
    /// - Equip that weapon if the ped owns it.
    /// - Then attack the given target, or else the nearest rival gang member.
    /// </summary>
    internal class GroundWeaponPickupState : StateBase
    {
        /// <summary>
        /// Searching lasts until the search body finishes, Equipping runs once, and Engaging ends
        /// the state.
        /// </summary>
        private enum Phase2
        {
            Searching,
            Equipping,
            Engaging
        }

        private const int PickupTimeoutMs = 10000; // 10s

        private const float PickupRadius = 5f;
        private const float RivalSearchRadius = 40f;

        private readonly Ped target;
        private readonly Vector3 pickupPosition;
        private readonly WeaponHash weaponHash;
        private readonly Prop pickupProp;
        private readonly Config config;

        /// <summary>
        /// Starts as Searching, the enum's first value, even before OnEnter assigns it.
        /// </summary>
        private Phase2 phase;

        /// <summary>
        /// Non-null only while the search phase owns it; it is nulled after ExitState so OnExit
        /// does not exit it a second time.
        /// </summary>
        private StateSearchBody searchBody;

        private bool weaponEquipped;
        private bool combatStarted;
        /// <summary>
        /// Latches true once the search body reports an active ground search or a successful
        /// pickup, and is never reset.
        /// </summary>
        private bool pickupSucceeded;

        public override string DisplayName => "Gang Pickup/Attack Target";

        public override System.Drawing.Color DebugColor => System.Drawing.Color.Gold;

        /// <summary>
        /// True from the moment the pickup latch is set until the state finishes; it turns false
        /// again once IsDone is set.
        /// </summary>
        internal bool IsPickupComplete() => pickupSucceeded && !IsDone;

        public GroundWeaponPickupState(Ped ped, int duration, Ped target, Vector3 pickupPos, WeaponHash weaponHash, Prop pickupProp, Config config)
            : base(ped, duration)
        {
            this.target = target;
            pickupPosition = pickupPos;
            this.weaponHash = weaponHash;
            this.pickupProp = pickupProp;
            this.config = config;
        }

        public override void OnEnter()
        {
            // Without a live ped the state ends at once and no search body is created;
            // ProcessSearching treats a null search body as nothing to search.
            if (Ped == null || !Ped.Exists())
            {
                IsDone = true;
                return;
            }

            BlockPermanentEventsForState();
            Status = "Preparing";

            // The search body is created and entered here, and from then on it is driven only
            // through ProcessSearching.
            searchBody = StateSearchBody.ForGroundPickup(
                Ped,
                10000,
                pickupPosition,
                weaponHash,
                config,
                true,
                true,
                pickupProp,
                5f,
                true);

            searchBody.OnEnter();
            phase = Phase2.Searching;
        }

        public override void Process()
        {
            switch (phase)
            {
                case Phase2.Searching:
                    ProcessSearching();
                    break;

                case Phase2.Equipping:
                    ProcessEquipping();
                    break;

                case Phase2.Engaging:
                    ProcessEngaging();
                    break;
            }
        }

        private void ProcessSearching()
        {
            if (searchBody == null)
            {
                phase = Phase2.Equipping;
                return;
            }

            searchBody.Process();

            // This is checked before IsDone so that a success reported on the body's final tick is
            // still latched.
            if (searchBody.IsGroundSearchActive || searchBody.WeaponPickupSucceeded)
            {
                pickupSucceeded = true;
            }

            if (!searchBody.IsDone)
            {
                return;
            }

            // The body is exited only here once it finishes; nulling it keeps OnExit from exiting
            // it again.
            searchBody.ExitState();
            searchBody = null;

            phase = Phase2.Equipping;
            Status = "Equipping";
        }

        private void ProcessEquipping()
        {
            // The guard makes the weapon switch and the log run at most once.
            if (!weaponEquipped)
            {
                if (Ped.Weapons.HasWeapon(weaponHash))
                {
                    // The native returns the selected weapon hash as a uint, which is cast
                    // unchecked into the enum for comparison.
                    WeaponHash currentWeapon = unchecked((WeaponHash)GTA.Native.Function.Call<uint>(
                        GTA.Native.Hash.GET_SELECTED_PED_WEAPON,
                        Ped.Handle));

                    if (currentWeapon != weaponHash)
                    {
                        // A held weapon other than bare hands is dropped before switching. If the
                        // ped already holds the wanted weapon, nothing changes.
                        if (currentWeapon != WeaponHash.Unarmed)
                        {
                            GTA.Native.Function.Call(
                                GTA.Native.Hash.SET_PED_DROPS_WEAPON,
                                Ped.Handle);
                        }

                        Ped.Weapons.Select(weaponHash);
                    }
                }
                else
                {
                    // A ped that does not own the weapon keeps whatever it holds and still goes on
                    // to attack.
                    InteractV.Helpers.DebugUtils.Log(config,
                        $"Gang weapon fallback: ped {Ped.Handle} does not own {weaponHash}");
                }

                weaponEquipped = true;
            }

            phase = Phase2.Engaging;
        }

        private void ProcessEngaging()
        {
            // A live, non-player target that was passed in takes priority over any rival search.
            if (target != null && target.Exists() && !target.IsDead && !target.IsPlayer)
            {
                Ped.Task.Combat(target);
                combatStarted = true;
                Status = "Attacking";
                IsDone = true;
                return;
            }

            Ped enemy = FindNearestRivalGangPed();
            if (enemy != null)
            {
                Ped.Task.Combat(enemy);
                combatStarted = true;
                Status = "Attacking";
                IsDone = true;
                return;
            }

            // With no target, tasks are cleared and the state ends without combat, so
            // combatStarted stays false.
            Ped.Task.ClearAll();
            Status = "No Target";
            IsDone = true;
        }

        private Ped FindNearestRivalGangPed()
        {
            // Returns null when the ped is gone or has no gang, because a rival is judged relative
            // to the ped's own gang.
            if (Ped == null || !Ped.Exists())
            {
                return null;
            }

            GangId gangId = PedQuery.GetGangId(config, Ped);
            if (gangId == GangId.None)
            {
                return null;
            }

            // Starting at the 40 m search radius means only peds strictly nearer than 40 m can be
            // chosen. For example, with rivals at 12 m and 30 m, 12 replaces 40, 30 is not
            // smaller, and the 12 m ped is returned.
            float bestDistance = 40f;
            Ped best = null;

            Ped[] nearby = World.GetNearbyPeds(Ped.Position, 40f);
            for (int i = 0; i < nearby.Length; i++)
            {
                Ped other = nearby[i];
                if (other == null || !other.Exists() || !other.IsAlive || other.IsPlayer || other.Handle == Ped.Handle)
                {
                    continue;
                }

                // Check if it's a rival gang.
                GangId otherGang = PedQuery.GetGangId(config, other);
                // Peds with no gang, civilians and members of the ped's own gang are all skipped.
                if (otherGang == GangId.None || otherGang == GangId.Civil || otherGang == gangId)
                {
                    continue;
                }

                float distance = Ped.Position.DistanceTo(other.Position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = other;
                }
            }

            return best;
        }

        public override void OnExit()
        {
            if (searchBody != null)
            {
                searchBody.ExitState();
                searchBody = null;
            }

            // Tasks are cleared only when no combat task was issued, so an attack started in
            // Engaging keeps running after the state ends.
            if (Ped != null && Ped.Exists() && !combatStarted)
            {
                Ped.Task.ClearAll();
            }
        }
    }
}
