/*
 * Runs the player's follower squad and the trade menus opened on its members. Recruiting takes the
 * nearest eligible ped within 5 units, up to 4 followers in nearbyPeds. Each recruit is bound to
 * the player's relationship group and given a combat mode. Every 500 ms of game time a single
 * threat is chosen, and idle followers are sent after it through per-handle PedStateMachine
 * instances that hold ChaseAndFightState. Menus for weapons, ammo and payments are built from
 * localized string pairs, and each option is bound to a small action object that calls back into
 * the controller. State shared across methods includes nearbyPeds, stateMachines, lastSeenTimes
 * (handle to weapon hash), TickCounter, FocusPed and IsFocused.
 */
using ActionDispatch;
using Animations;
using AnimationStates;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Interactions2;
using Localization;
using Support;
using System;
using System.Collections.Generic;
using System.Linq;
namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        /// <summary>
        /// Finds tracked handles to release: the follower is not in nearbyPeds, no longer exists,
        /// is dead or is fighting, or is not excluded and stands within 15 units of an on-foot
        /// player.
        /// </summary>
        private void ShowFollowerPrompts(Ped player)
        {
            if (TrackedHandles.Count == 0)
            {
                return;
            }
            // Created lazily, so when nothing is stale no list is allocated and the release loop
            // is skipped.
            List<int> staleHandles = null;
            foreach (int handle in TrackedHandles)
            {
                // Looks the handle up among current followers, so a tracked handle with no
                // matching follower counts as stale.
                Ped follower = nearbyPeds.FirstOrDefault((Ped p) => (p != null) && p.Exists() && (p.Handle == handle));
                if ((follower == null) || !follower.Exists() || follower.IsDead || follower.IsInCombat || follower.IsInMeleeCombat || follower.IsShooting)
                {
                    (staleHandles ?? (staleHandles = new List<int>())).Add(handle);
                }
                else if (!ExcludedHandles.Contains(handle) && (player != null) && player.Exists() && !player.IsInVehicle() && (follower.Position.DistanceTo(player.Position) <= 15f))
                {
                    (staleHandles ?? (staleHandles = new List<int>())).Add(handle);
                }
            }
            // Releases wait until enumeration of TrackedHandles has finished, so any change
            // ReleaseHeldFollower makes to that collection cannot break the running foreach.
            if (staleHandles != null)
            {
                foreach (int handle in staleHandles)
                {
                    ReleaseHeldFollower(handle);
                }
            }
        }

        /// <summary>
        /// Keeps one machine per ped handle and reuses it, so a state set on one tick is still
        /// current on later ticks.
        /// </summary>
        private PedStateMachine GetOrCreateStateMachine(Ped ped)
        {
            if (!stateMachines.TryGetValue(ped.Handle, out var machine))
            {
                machine = new PedStateMachine(ped, null, StringTable.TextSlot6084());
                stateMachines[ped.Handle] = machine;
            }
            return machine;
        }

        /// <summary>
        /// Runs once; later calls return at the IsEnabled guard. IsEnabled is set before the config
        /// check, so a null config still marks the mode as applied.
        /// </summary>
        private void ApplyEngagementMode()
        {
            if (IsEnabled)
            {
                return;
            }
            IsEnabled = true;
            if (config == null)
            {
                return;
            }
            // Parses case-insensitively; if parsing fails, the current engagementMode stays and
            // its name is written back, so the config always ends up holding a valid enum name,
            // e.g. "primary" becomes "Primary".
            if (Enum.TryParse<Modes>(config.PlayerCommandDefaultEngagementMode, true, out var result))
            {
                engagementMode = result;
            }
            config.PlayerCommandDefaultEngagementMode = engagementMode.ToString();
        }
        /// <summary>
        /// Binds a live ped to the player. It unblocks events unless the ped is locked, clears
        /// config flag 128, makes the two relationship groups mutual, then reapplies weapon and
        /// stance.
        /// </summary>
        private void JoinPlayerGroup(Ped ped)
        {
            if ((ped == null) || !ped.Exists() || ped.IsDead)
            {
                return;
            }
            if (!IsPedLocked(ped))
            {
                ped.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
            }
            Function.Call(Hash.SET_PED_CONFIG_FLAG, ped.Handle, 128, false);
            Ped player = Game.Player.Character;
            if ((player != null) && player.Exists())
            {
                int pedGroup = Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle);
                int playerGroup = Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, player.Handle);
                // One call per direction, because each call only sets how the first group treats
                // the second.
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, pedGroup, playerGroup);
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, playerGroup, pedGroup);
            }
            RefreshFollowerTask(ped);
        }
        /// <summary>
        /// A ped counts as engaged while fighting or while it holds a live ChaseAndFightState;
        /// otherwise HasActiveState decides.
        /// </summary>
        private bool IsEngaged(Ped ped)
        {
            if ((ped == null) || !ped.Exists())
            {
                return false;
            }
            if (ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting)
            {
                return true;
            }
            if (!HasCommand(ped))
            {
                return HasActiveState(ped);
            }
            return true;
        }

        /// <summary>
        /// True only while the ped's machine is in an unfinished HugGuyInteraction; a ped with no
        /// machine yields false.
        /// </summary>
        private bool HasActiveCommand(Ped ped)
        {
            if ((ped == null) || !ped.Exists())
            {
                return false;
            }
            if (!stateMachines.TryGetValue(ped.Handle, out var machine))
            {
                return false;
            }
            if (machine.CurrentState is HugGuyInteraction && !machine.CurrentState.IsDone)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives a melee weapon first, then sets the stance; passivity is judged by IsPassive
        /// against the player character.
        /// </summary>
        private void RefreshFollowerTask(Ped ped)
        {
            if ((ped != null) && ped.Exists() && !ped.IsDead)
            {
                TryAssignMeleeWeapon(ped);
                ApplyCombatStance(ped, IsPassive(Game.Player.Character, ped));
            }
        }

        /// <summary>
        /// Stores the ped's selected weapon hash under its handle. A zero hash or the one excluded
        /// hash leaves any earlier entry untouched.
        /// </summary>
        private void CacheWeapon(Ped ped)
        {
            if ((ped != null) && ped.Exists())
            {
                uint weapon = Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, ped.Handle);
                if ((weapon != 0) && (weapon != 2725352035u))
                {
                    lastSeenTimes[ped.Handle] = weapon;
                }
            }
        }

        /// <summary>
        /// Passive peds get Open. Otherwise a ped with a live attack command gets ClosedAlt and the
        /// rest get Closed.
        /// </summary>
        private void ApplyCombatStance(Ped ped, bool passive)
        {
            if ((ped != null) && ped.Exists() && !ped.IsDead)
            {
                ApplyCombatMode(ped, passive ? CombatMode.Open : (HasCommand(ped) ? CombatMode.ClosedAlt : CombatMode.Closed));
            }
        }

        /// <summary>
        /// Weapon switching is re-enabled even when no weapon can be restored. With no cached hash
        /// it caches the current one and retries once, then gives up silently.
        /// </summary>
        private void RestoreWeapon(Ped ped)
        {
            if ((ped == null) || !ped.Exists() || ped.IsDead)
            {
                return;
            }
            Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, ped.Handle, true);
            if (!lastSeenTimes.TryGetValue(ped.Handle, out var weapon))
            {
                CacheWeapon(ped);
                if (!lastSeenTimes.TryGetValue(ped.Handle, out weapon))
                {
                    return;
                }
            }
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, weapon, true);
        }

        /// <summary>
        /// Matches by handle, so any Ped instance for the same game entity is recognized as a
        /// follower.
        /// </summary>
        public bool IsFollower(Ped ped)
        {
            if ((ped != null) && ped.Exists())
            {
                return nearbyPeds.Any((Ped p) => (p != null) && p.Exists() && (p.Handle == ped.Handle));
            }
            return false;
        }
        /// <summary>
        /// engagementMode is one global value, so every follower reports the same answer.
        /// </summary>
        public bool IsFollowerInEngagementMode(Ped ped)
        {
            if (IsFollower(ped))
            {
                return engagementMode == Modes.Primary;
            }
            return false;
        }

        /// <summary>
        /// Returns the live list itself, so callers see later adds and removals.
        /// </summary>
        public IReadOnlyList<Ped> GetFollowers()
        {
            return nearbyPeds;
        }
        /// <summary>
        /// Recruits on demand when commands are enabled and the player is on foot. At 4 followers
        /// it posts a ticker with the cap instead of recruiting.
        /// </summary>
        public void CommandNearestPed()
        {
            if (config == null || !config.PlayerCommandEnabled)
            {
                return;
            }
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsInVehicle())
            {
                return;
            }
            if (nearbyPeds.Count >= 4)
            {
                Notification.PostTicker(
                    string.Format(StringTable.TextSlot6096(), 4),
                    false,
                    true);
                return;
            }

            Ped recruit = FindNearestRecruit(player);
            if (recruit == null)
            {
                Notification.PostTicker(
                    LocalizationUtils.Pick(
                        StringTable.TextSlot6097(),
                        StringTable.TextSlot6098(), config?.Language),
                    false,
                    true);
                return;
            }
            // When the feature is off, hasGroupType is false, so both trailing AddFollower flags
            // are passed as true.
            bool hasGroupType = IsFeatureEnabled() && HasRecruitableGroupType(recruit);
            AddFollower(recruit, player, true, !hasGroupType, !hasGroupType);
        }
        /// <summary>
        /// Runs the same checks as CommandNearestPed in the same order but posts nothing, so true
        /// means a recruit is available at this moment.
        /// </summary>
        public bool CanRecruitNearby(Ped player)
        {
            if (config == null || !config.PlayerCommandEnabled)
            {
                return false;
            }
            if ((player == null) || !player.Exists() || player.IsInVehicle())
            {
                return false;
            }
            if (nearbyPeds.Count >= 4)
            {
                return false;
            }
            if (FindNearestRecruit(player) == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts the best distance at the 5-unit query radius and compares strictly, so a
        /// candidate at exactly 5 units is never chosen.
        /// </summary>
        private Ped FindNearestRecruit(Ped player)
        {
            Ped nearest = null;
            float nearestDistance = 5f;
            IEnumerable<Ped> enumerable = PedQuery.GetNearbyPeds(player.Position, 5f);
            foreach (Ped candidate in enumerable)
            {
                if ((candidate == null) || !candidate.Exists() || candidate.IsDead || candidate.IsPlayer || IsFollower(candidate))
                {
                    continue;
                }
                // Eligibility has two sources: the recruitable group type when the feature is on,
                // otherwise membership of the ped's gang in PlayerGangAffiliations. A null
                // affiliation list rejects everyone.
                if (IsFeatureEnabled())
                {
                    if (!HasRecruitableGroupType(candidate))
                    {
                        continue;
                    }
                }
                else
                {
                    GangId gangId = PedQuery.GetGangId(config, candidate);
                    if ((config?.PlayerGangAffiliations == null) || !config.PlayerGangAffiliations.Contains(gangId))
                    {
                        continue;
                    }
                }
                float distance = candidate.Position.DistanceTo(player.Position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = candidate;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Picks the nearest drivable vehicle with no existing driver that is not in
        /// excludedHandles; a null exclusion set excludes nothing. Returns null when none lies
        /// strictly inside the radius.
        /// </summary>
        private Vehicle FindFreeVehicle(Vector3 position, float radius, HashSet<int> excludedHandles)
        {
            Vehicle nearest = null;
            float nearestDistance = radius;
            IEnumerable<Vehicle> enumerable = PedQuery.GetNearbyVehicles(position, radius);
            foreach (Vehicle vehicle in enumerable)
            {
                if (vehicle != null && vehicle.Exists() && vehicle.IsDriveable && (excludedHandles == null || !excludedHandles.Contains(vehicle.Handle)) && (vehicle.Driver == null || !vehicle.Driver.Exists()))
                {
                    float distance = vehicle.Position.DistanceTo(position);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = vehicle;
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// With no followers it clears the focus at once. Otherwise it rescans at most every 500
        /// ms: at GameTime 10000, the next scan runs at 10500 or later.
        /// </summary>
        private void UpdateThreatTarget(Ped player)
        {
            if (nearbyPeds.Count == 0)
            {
                FocusPed = null;
                IsFocused = false;
                return;
            }
            if (Game.GameTime < TickCounter)
            {
                return;
            }
            TickCounter = Game.GameTime + 500;
            // Cleared before FindThreat, because FindThreat and ConsiderAttacker only ever set it
            // to true.
            IsFocused = false;
            FocusPed = FindThreat(player);
            if (FocusPed == null)
            {
                return;
            }
            foreach (Ped follower in nearbyPeds)
            {
                // Skips followers that are in vehicles, busy, allied, in an ambush or group
                // attack, or already chasing FocusPed. This keeps their current ChaseAndFightState
                // from being replaced every scan.
                if ((follower != null) && follower.Exists() && !follower.IsDead && !follower.IsInVehicle() && !IsPedBusy(follower) && !IsAlreadyAllied(follower) && !IsPedInvolvedInAmbush(follower) && !IsInGroupAttack(follower) && !IsTargetingPed(follower, FocusPed))
                {
                    ApplyCombatModeFor(follower, player);
                    GetOrCreateStateMachine(follower).SetState(new ChaseAndFightState(follower, player, FocusPed));
                }
            }
        }

        /// <summary>
        /// First pass: the nearest non-follower within 70 units that the native reports in combat
        /// with the player. If none is found, gang interactions that have seen combat are searched
        /// for the side opposing the followers.
        /// </summary>
        private Ped FindThreat(Ped player)
        {
            if ((player == null) || !player.Exists() || player.IsDead)
            {
                return null;
            }
            Ped threat = null;
            float closest = 70f;
            foreach (Ped candidate in PedQuery.GetNearbyPeds(player.Position, 70f))
            {
                // nearbyPeds.Contains compares Ped instances, while IsFollower compares handles.
                if ((candidate != null) && candidate.Exists() && !candidate.IsDead && !candidate.IsPlayer && !nearbyPeds.Contains(candidate) && Function.Call<bool>(Hash.IS_PED_IN_COMBAT, candidate.Handle, player.Handle))
                {
                    if (IsPedInCombat(candidate))
                    {
                        IsFocused = true;
                        InteractV.Helpers.DebugUtils.LogState(
                            config,
                            StringTable.TextSlot6099(),
                            string.Format(
                                StringTable.TextSlot6100(),
                                candidate.Handle));
                    }
                    float distance = candidate.Position.DistanceTo(player.Position);
                    if (distance < closest)
                    {
                        closest = distance;
                        threat = candidate;
                    }
                }
            }
            if (threat != null)
            {
                return threat;
            }
            // The first pass found nothing, so closest is still 70. That means fallback attackers
            // are also limited to 70 units from the player without a new radius query.
            foreach (Interaction interaction in PedQuery.ActiveInteractions)
            {
                if (interaction == null || !interaction.EverInCombat)
                {
                    continue;
                }
                bool followsGangA = false;
                bool followsGangB = false;
                foreach (Ped follower in nearbyPeds)
                {
                    if ((follower != null) && follower.Exists() && !follower.IsDead)
                    {
                        GangId gangId = PedQuery.GetGangId(config, follower);
                        followsGangA |= interaction.GangA == gangId;
                        followsGangB |= interaction.GangB == gangId;
                    }
                }
                // Only when followers belong to exactly one side; if they are on both sides or
                // neither, the interaction is skipped.
                if (followsGangA != followsGangB)
                {
                    if (followsGangA)
                    {
                        // Followers are with side A, so side B's leader and allies are the
                        // candidates, and the reverse in the branch below.
                        ConsiderAttacker(interaction.LeaderB, player, ref threat, ref closest);
                        foreach (Ally ally in interaction.AlliesB)
                        {
                            ConsiderAttacker(ally?.Ped, player, ref threat, ref closest);
                        }
                        continue;
                    }
                    ConsiderAttacker(interaction.LeaderA, player, ref threat, ref closest);
                    foreach (Ally ally in interaction.AlliesA)
                    {
                        ConsiderAttacker(ally?.Ped, player, ref threat, ref closest);
                    }
                }
            }
            return threat;
        }

        /// <summary>
        /// Ignores candidates that are not fighting. It updates the caller's best threat and
        /// distance by reference, and may raise IsFocused even when the candidate is not the
        /// closest.
        /// </summary>
        private void ConsiderAttacker(Ped candidate, Ped player, ref Ped threat, ref float closest)
        {
            if ((candidate == null) || !candidate.Exists() || candidate.IsDead || candidate.IsPlayer || (!candidate.IsInCombat && !candidate.IsInMeleeCombat && !candidate.IsShooting))
            {
                return;
            }
            if (IsPedInCombat(candidate))
            {
                IsFocused = true;
            }
            float distance = candidate.Position.DistanceTo(player.Position);
            if (distance < closest)
            {
                closest = distance;
                threat = candidate;
            }
        }

        private bool HasCommand(Ped ped)
        {
            return GetAttackState(ped) != null;
        }

        /// <summary>
        /// Compares handles of the current target. target must be non-null whenever a live state
        /// has a target, since its Handle is read.
        /// </summary>
        private bool IsTargetingPed(Ped ped, Ped target)
        {
            ChaseAndFightState state = GetAttackState(ped);
            if (state == null)
            {
                return false;
            }
            if ((state.GetCurrentTarget() != null) && (state.GetCurrentTarget().Handle == target.Handle))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finished states are treated as absent, so HasCommand and IsTargetingPed drop a ped as
        /// soon as its chase completes.
        /// </summary>
        private ChaseAndFightState GetAttackState(Ped ped)
        {
            if (ped == null)
            {
                return null;
            }
            if (!stateMachines.TryGetValue(ped.Handle, out var machine))
            {
                return null;
            }
            ChaseAndFightState state = machine.CurrentState as ChaseAndFightState;
            if (state == null || state.IsDone)
            {
                return null;
            }
            return state;
        }
        /// <summary>
        /// The action object is built before the guards. The menu opens only when menu and economy
        /// exist and the economy is enabled.
        /// </summary>
        private void ShowInteractionMenu(Ped ped, string text)
        {
            InteractionMenuActions _ = new InteractionMenuActions { Controller = this, Target = ped, Text = text };
            if (menu == null || economy == null || !economy.IsEnabled)
            {
                return;
            }
            int money = PlayerWalletUtils.GetMoney();
            // Each tuple holds two localized strings, the target ped and its callback. The first
            // option shows weapon counts for the target and for the player, and the third is the
            // shared entry also used by the other menus.
            List<(string, string, Ped?, Action)> list = new()
            {
                (
                    LocalizationUtils.Pick(
                        StringTable.TextSlot6101(),
                        StringTable.TextSlot6102(), config?.Language),
                    LocalizationUtils.Pick(
                        string.Format(
                            StringTable.TextSlot6103(),
                            CountWeapons(_.Target),
                            CountWeapons(Game.Player.Character)),
                        string.Format(
                            StringTable.TextSlot6104(),
                            CountWeapons(_.Target),
                            CountWeapons(Game.Player.Character)), config?.Language),
                    _.Target,
                    _.ApplyText
                ),
                (
                    LocalizationUtils.Pick(
                        StringTable.TextSlot6105(),
                        StringTable.TextSlot6106(), config?.Language),
                    LocalizationUtils.Pick(
                        StringTable.TextSlot6107(),
                        StringTable.TextSlot6108(), config?.Language),
                    _.Target,
                    _.ApplyTextAlt
                ),
                (
                    LocalizationUtils.Pick(
                        StringTable.TextSlot1779(),
                        StringTable.TextSlot1780(), config?.Language),
                    StringTable.TextSlot864(),
                    _.Target,
                    _.EquipPlayer
                )
            };
            // The title embeds the player's current money, read once when the menu opens.
            menu.SetPendingTitle(
                LocalizationUtils.Pick(
                    string.Format(
                        StringTable.TextSlot6109(),
                        money),
                    string.Format(
                        StringTable.TextSlot6110(),
                        money), config?.Language));
            menu.ShowOptions(list, _.EquipPlayerOnce, null);
        }

        /// <summary>
        /// Lists each distinct weapon key the target carries with a trade price. A placeholder
        /// option is shown when none are in stock, followed by the shared entry.
        /// </summary>
        private void EngagementMode(Ped ped, string text)
        {
            NotifyActions _ = new NotifyActions { Controller = this, Target = ped, Text = text };
            if (economy == null || menu == null)
            {
                return;
            }
            Ped player = Game.Player.Character;
            List<(string, string, Ped?, Action)> items = new List<(string, string, Ped, Action)>();
            List<string> WM = new List<string>();
            foreach (WeaponHash weapon in GetPedWeapons(_.Target))
            {
                uint weaponHash = (uint)weapon;
                // Several weapon hashes can resolve to the same key, so AddUnique keeps one option
                // per key.
                AddUnique(WM, ResolveWeaponName(weaponHash));
            }
            foreach (string key in WM)
            {
                // A new object per key, so each option's callback keeps its own label and price
                // instead of the loop's last values.
                DelayedNotify _2 = new DelayedNotify { Inner = _, Label = key };
                uint hash = ResolveWeaponHash(_2.Label);
                string weaponName = GetWeaponName(_.Target, (WeaponHash)hash);
                // Keys the target no longer has in stock get no option.
                if (CountWeapon(_.Target, _2.Label) <= 0)
                {
                    continue;
                }
                int playerStock = CountWeapon(player, _2.Label);
                // The price depends on the player's position, so the same weapon can cost
                // differently in different places.
                _2.Count = economy.GetTradePrice(player.Position, _2.Label, true);
                string description = LocalizationUtils.Pick(
                    string.Format(StringTable.TextSlot6111(), _2.Count, playerStock),
                    string.Format(StringTable.TextSlot6112(), _2.Count, playerStock), config?.Language);
                items.Add((weaponName, description, _.Target, _2.Execute));
            }
            // Keeps the menu from holding only the shared entry when nothing is for sale.
            if (items.Count == 0)
            {
                items.Add((
                        LocalizationUtils.Pick(
                            StringTable.TextSlot6113(),
                            StringTable.TextSlot6114(), config?.Language),
                        LocalizationUtils.Pick(
                            StringTable.TextSlot6115(),
                            StringTable.TextSlot6116(), config?.Language),
                        _.Target,
                        _.Notify
                     )
                );
            }
            items.Add((
                    LocalizationUtils.Pick(
                        StringTable.TextSlot1779(),
                        StringTable.TextSlot1780(), config?.Language),
                    StringTable.TextSlot864(),
                    _.Target,
                    _.NotifyAlt
                 )
            );
            menu.SetPendingTitle(
                LocalizationUtils.Pick(
                    StringTable.TextSlot6101(),
                    StringTable.TextSlot6102(), config?.Language));
            menu.ShowOptions(items, _.NotifyOnce, null);
        }

        /// <summary>
        /// Opens a quantity picker for one weapon priced per unit. The quantity is capped by stock,
        /// a limit of 2 and what the player can afford.
        /// </summary>
        private void ShowTrainingMenu(Ped ped, string key, string weaponKey, int price)
        {
            CostMessageActions _ = new CostMessageActions { Multiplier = price, Controller = this, Target = ped, Key = key, Suffix = weaponKey };
            if (economy == null || menu == null)
            {
                return;
            }
            // Clamped to at least 1 so the affordability division below cannot divide by zero.
            _.Multiplier = Math.Max(1, _.Multiplier);
            _.Prefix = GetWeaponName(_.Target, (WeaponHash)ResolveWeaponHash(_.Suffix));
            // BaseCost holds the player's money here, not a price.
            _.BaseCost = PlayerWalletUtils.GetMoney();
            int stock = CountWeapon(_.Target, _.Suffix);
            InteractV.Helpers.DebugUtils.Log(
                config,
                string.Format(
                    StringTable.TextSlot6117(),
                    _.Suffix,
                    _.Multiplier,
                    _.BaseCost));
            // Example: price 300, money 1000 and stock 5 give min(min(2,5), 1000/300=3) = 2. Zero
            // stock or too little money gives 0.
            int affordable = Math.Min(Math.Min(2, stock), Math.Max(0, _.BaseCost / _.Multiplier));
            List<PedActionMenu.MenuOption> WM = new List<PedActionMenu.MenuOption>
            {
                new PedActionMenu.MenuOption
                {
                    // StartIndex is 1 even when affordable is 0, and never above 10.
                    Text = LocalizationUtils.Pick(
                        StringTable.TextSlot6118(),
                        StringTable.TextSlot6119(),
                        config?.Language),
                    ValueCount = Math.Max(0, affordable),
                    StartIndex = Math.Min(10, Math.Max(1, affordable)),
                    Target = _.Target,
                    GetDescription = _.BuildMessage,
                    Description = BuildStockLabel(_.Suffix, _.Multiplier, _.BaseCost, stock),
                    OnValueChanged = _.ApplyCost
                }
            };
            menu.ShowOptionsWithLists(
                LocalizationUtils.Pick(
                    string.Format(
                        StringTable.TextSlot6120(),
                        _.Prefix,
                        _.Multiplier),
                    string.Format(
                        StringTable.TextSlot6121(),
                        _.Prefix,
                        _.Multiplier),
                    config?.Language),
                WM,
                _.Announce);
        }

        /// <summary>
        /// With no stock it returns the out-of-stock text; otherwise the text carries the unit
        /// price and the player's money.
        /// </summary>
        private string BuildStockLabel(string weaponKey, int price, int money, int stock)
        {
            if (stock <= 0)
            {
                return LocalizationUtils.Pick(
                    StringTable.TextSlot6122(),
                    StringTable.TextSlot6123(),
                    config?.Language);
            }
            return LocalizationUtils.Pick(
                string.Format(
                    StringTable.TextSlot6124(),
                    price,
                    money),
                string.Format(
                    StringTable.TextSlot6125(),
                    price,
                    money),
                config?.Language);
        }

        /// <summary>
        /// Checks the hash and the target's stock. If the sale would leave the target without its
        /// last weapon, it speaks dialogue and defers the sale to _.Execute; otherwise it buys at
        /// once.
        /// </summary>
        private void OfferWeaponPurchase(Ped ped, string key, string weaponKey, int count, int cost, string name)
        {
            CostActionRunner _ = new CostActionRunner { Controller = this, Target = ped, Key = key, Name = weaponKey, Count = count, Cost = cost };
            uint hash = ResolveWeaponHash(_.Name);
            // An unresolved key returns silently, with no ticker.
            if (hash == 0)
            {
                return;
            }
            if (CountWeapon(_.Target, _.Name) <= 0)
            {
                Notification.PostTicker(
                    LocalizationUtils.Pick(
                        StringTable.TextSlot6126(),
                        StringTable.TextSlot6127(), config?.Language),
                    false,
                    true);
                return;
            }
            List<WeaponHash> source = GetFirearms(_.Target);
            // If the weapon is among the target's firearms, it is the last one when that list has
            // one entry. Otherwise it is the last one when the target owns exactly one weapon
            // overall.
            if (source.Contains((WeaponHash)hash) ? source.Count <= 1 : CountWeapons(_.Target) == 1)
            {
                InteractV.Helpers.DebugUtils.Log(
                    config,
                    string.Format(
                        StringTable.TextSlot6128(),
                        _.Target.Handle,
                        _.Name));
                SpeakDialogue(_.Target, _.Key, StringTable.TextSlot6129(), StringTable.TextSlot6130(), StringTable.TextSlot6131());
                // The purchase runs later through the pending action rather than here.
                SetPendingAction(_.Execute);
            }
            else
            {
                PurchaseWeapon(_.Target, _.Key, _.Name, _.Count, _.Cost, false);
            }
        }

        /// <summary>
        /// Sells up to count units of a weapon at a per-unit price taken from cost. Nothing is
        /// charged if the ped is out of reach, the key does not resolve, stock is empty or the
        /// wallet refuses.
        /// </summary>
        private void PurchaseWeapon(Ped ped, string key, string weaponKey, int count, int cost, bool weaponMode)
        {
            PurchaseActions _ = new PurchaseActions { Controller = this, Key = weaponKey, IsWeaponMode = weaponMode, Target = ped, Text = key };
            if (!IsWithinReach(_.Target))
            {
                return;
            }
            _.WeaponHash = ResolveWeaponHash(_.Key);
            if (_.WeaponHash == 0 || CountWeapon(_.Target, _.Key) <= 0)
            {
                Notification.PostTicker(
                    LocalizationUtils.Pick(
                        StringTable.TextSlot6132(),
                        StringTable.TextSlot6133(), config?.Language),
                    false,
                    true);
                return;
            }
            int stock = CountWeapon(_.Target, _.Key);
            // Quantity is clamped to current stock; a count of zero or less stops here without a
            // ticker.
            int quantity = Math.Min(count, stock);
            if (quantity <= 0)
            {
                return;
            }
            // Unit price uses integer division: count 3, cost 1000 and stock 2 give quantity 2,
            // unit 333, total 666.
            int total = quantity * (cost / Math.Max(1, count));
            // Money is taken before the handoff, so a failed spend leaves the weapon and animation
            // untouched.
            if (!PlayerWalletUtils.TrySpend(total))
            {
                Notification.PostTicker(
                    LocalizationUtils.Pick(
                        StringTable.TextSlot6134(),
                        StringTable.TextSlot6135(), config?.Language),
                    false,
                    true);
                return;
            }
            PlayHandoff(_.Target, Game.Player.Character, StringTable.TextSlot864(), StringTable.TextSlot6136());
            // _.Run is handed over as the callback for the temporary equip.
            EquipTemporaryWeapon(_.Target, _.Key, _.Run);
            string weaponName2 = GetWeaponName(_.Target, (WeaponHash)_.WeaponHash);
            Notification.PostTicker(
                LocalizationUtils.Pick(
                    string.Format(
                        StringTable.TextSlot6137(),
                        weaponName2,
                        total),
                    string.Format(
                        StringTable.TextSlot6138(),
                        weaponName2,
                        total),
                    config?.Language),
                false,
                true);
        }

        /// <summary>
        /// Sells ammo boxes only for weapons that use ammo, that count as firearms for the target
        /// and that the player also owns.
        /// </summary>
        private void ShowAmmoShopMenu(Ped ped, string text)
        {
            AmmoShopActions _ = new AmmoShopActions { Controller = this, Target = ped, Text = text };
            if (economy == null || menu == null)
            {
                return;
            }
            Ped player = Game.Player.Character;
            List<WeaponHash> source = GetPedWeapons(_.Target);
            List<WeaponHash> source2 = GetPedWeapons(player);
            List<(string, string, Ped?, Action)> list = new List<(string, string, Ped, Action)>();
            foreach (WeaponHash weapon in source)
            {
                // A new object per weapon, so each option keeps its own key, name and price.
                AmmoSaleAction _2 = new AmmoSaleAction { Inner = _ };
                uint hash = (uint)weapon;
                if (WeaponCatalog.UsesAmmo(weapon) && IsFirearm(_.Target, weapon) && source2.Contains(weapon))
                {
                    _2.Prefix = ResolveWeaponName(hash);
                    _2.Suffix = GetWeaponName(_.Target, weapon);
                    // Priced by the resolved weapon key; the description shows that price, the box
                    // size of 10 and the player's current ammo.
                    _2.Cost = economy.GetAmmoBoxPrice(_2.Prefix);
                    int playerAmmo = GetAmmoCount(player, weapon);
                    list.Add((
                        LocalizationUtils.Pick(
                            StringTable.TextSlot6139() + _2.Suffix,
                            StringTable.TextSlot6140() + _2.Suffix, config?.Language),
                        LocalizationUtils.Pick(
                            string.Format(
                                StringTable.TextSlot6141(),
                                _2.Cost,
                                10,
                                playerAmmo),
                            string.Format(
                                StringTable.TextSlot6142(),
                                _2.Cost,
                                10,
                                playerAmmo), config?.Language),
                        _.Target,
                        _2.Execute
                     )
                    );
                }
            }
            // Adds a placeholder so the menu is not left with only the shared entry when no weapon
            // matches.
            if (list.Count == 0)
            {
                list.Add((
                        LocalizationUtils.Pick(
                            StringTable.TextSlot6143(),
                            StringTable.TextSlot6144(), config?.Language),
                        LocalizationUtils.Pick(
                            StringTable.TextSlot6145(),
                            StringTable.TextSlot6146(), config?.Language),
                        _.Target,
                        _.Notify
                     )
                );
            }
            list.Add((
                    LocalizationUtils.Pick(
                        StringTable.TextSlot1779(),
                        StringTable.TextSlot1780(), config?.Language),
                    StringTable.TextSlot864(),
                    _.Target,
                    _.NotifyAlt
                 )
            );
            menu.SetPendingTitle(LocalizationUtils.Pick(
                    StringTable.TextSlot6105(),
                    StringTable.TextSlot6106(), config?.Language));
            menu.ShowOptions(list, _.NotifyOnce, null);
        }

        /// <summary>
        /// Opens a quantity picker for a paid service priced per unit. Unlike the shops, it needs
        /// only menu and not economy.
        /// </summary>
        private void ShowPaymentMenu(Ped ped, string key, string name, string title, int price)
        {
            PaymentActions _ = new PaymentActions { Multiplier = price, Controller = this, Target = ped, Key = key, Name = name };
            if (menu == null)
            {
                return;
            }
            _.BaseCost = PlayerWalletUtils.GetMoney();
            // Divides by at least 1. Example: price 250 with 1000 money gives 4 and StartIndex 4;
            // 3000 money gives 12, but StartIndex is capped at 10.
            int affordable = Math.Max(0, _.BaseCost / Math.Max(1, _.Multiplier));
            List<PedActionMenu.MenuOption> value = new List<PedActionMenu.MenuOption>
            {
                new PedActionMenu.MenuOption
                {
                    // When the player cannot afford one unit, the description shows price, the 10
                    // and current money; otherwise it uses the shared text.
                    Text = LocalizationUtils.Pick(
                        StringTable.TextSlot6118(),
                        StringTable.TextSlot6119(),
                        config?.Language),
                    ValueCount = affordable,
                    StartIndex = Math.Min(10, Math.Max(1, affordable)),
                    Target = _.Target,
                    GetDescription = _.BuildMessage,
                    Description = ((_.BaseCost < _.Multiplier) ? LocalizationUtils.Pick(
                        string.Format(
                            StringTable.TextSlot6147(),
                            _.Multiplier,
                            10,
                            _.BaseCost),
                        string.Format(
                            StringTable.TextSlot6148(),
                            _.Multiplier,
                            10,
                            _.BaseCost),
                        config?.Language) : StringTable.TextSlot864()),
                    OnValueChanged = _.ApplyCost
                }
            };
            menu.ShowOptionsWithLists(
                LocalizationUtils.Pick(
                    string.Format(
                        StringTable.TextSlot6149(),
                        title,
                        _.Multiplier,
                        10),
                    string.Format(
                        StringTable.TextSlot6150(),
                        title,
                        _.Multiplier,
                        10),
                    config?.Language),
                value,
                _.Announce);
        }
    }
}
