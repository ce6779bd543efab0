using System;
using System.Collections.Generic;
using System.Linq;
using ActionDispatch;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Support;

namespace App.Reporting
{
    /// <summary>
    /// The police officers taking part in an arrest of the player. Officers are collected around
    /// the player, each member gets its own state machine when the arrest gives it a state, and
    /// members are dropped when they die, vanish or fall far behind. Members the arrest holds back
    /// stand still and ignore events until they are let go.
    /// </summary>
    internal sealed class PedPool
    {
        private const float CollectRadius = 60f;
        private const float DropDistance = 150f;
        private const int MaxMembers = 8;

        private readonly Config config;
        private readonly Dictionary<int, Ped> members = new Dictionary<int, Ped>();
        private readonly Dictionary<int, PedStateMachine> machines = new Dictionary<int, PedStateMachine>();
        private readonly HashSet<int> pinnedHandles = new HashSet<int>();
        private readonly HashSet<int> heldHandles = new HashSet<int>();
        private int trackedHandle;
        private Interaction boundInteraction;
        private Func<int, bool> escortFilter;

        public PedPool(Config config)
        {
            this.config = config;
        }

        /// <summary>The interaction last bound to the pool; null once the pool is released.</summary>
        public Interaction BoundInteraction => boundInteraction;

        /// <summary>The members still alive, in the order they joined.</summary>
        public IEnumerable<Ped> GetPeds()
        {
            return members.Values.Where(ped => ped != null && ped.Exists() && !ped.IsDead).ToList();
        }

        /// <summary>Every member, dead or deleted ones included; callers check each ped.</summary>
        public IEnumerable<Ped> GetAll()
        {
            return members.Values.ToList();
        }

        /// <summary>How many members are alive.</summary>
        public int ActiveCount()
        {
            return members.Values.Count(ped => ped != null && ped.Exists() && !ped.IsDead);
        }

        /// <summary>True when the handle belongs to a member.</summary>
        public bool Contains(int handle)
        {
            return handle != 0 && members.ContainsKey(handle);
        }

        /// <summary>The ped the arrest is about (0 for none); it is never dropped for distance.</summary>
        public void SetTrackedHandle(int handle)
        {
            trackedHandle = handle;
        }

        /// <summary>
        /// The interaction the members serve, and which handles are its escorts. Escorts are
        /// tagged as such and kept at any distance.
        /// </summary>
        public void BindInteraction(Interaction interaction, Func<int, bool> isEscort)
        {
            boundInteraction = interaction;
            escortFilter = isEscort;
        }

        /// <summary>Adds a ped and keeps it at any distance until it is released.</summary>
        public void Track(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            Add(ped);
            pinnedHandles.Add(ped.Handle);
        }

        /// <summary>
        /// Adds a usable ped for the given reason. False when the ped cannot take part.
        /// </summary>
        public bool TryClaim(Ped ped, string reason)
        {
            if (!IsUsable(ped))
            {
                return false;
            }

            Add(ped);
            DebugUtils.Log(config, string.Format("[PedPool] claimed {0}: {1}", ped.Handle, reason));
            return true;
        }

        /// <summary>
        /// Gives a member a state, adding the ped first when it is not a member yet. The ped is no
        /// longer held back once it has a state of its own.
        /// </summary>
        public void AssignState(Ped ped, InteractEngine.GTA.Fsm.StateBase state)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            Add(ped);
            heldHandles.Remove(ped.Handle);
            PedStateMachine machine;
            if (!machines.TryGetValue(ped.Handle, out machine))
            {
                machine = new PedStateMachine(ped, this, "PedPool");
                machine.SpeechConfig = config;
                machines[ped.Handle] = machine;
            }

            machine.SetState(state);
        }

        /// <summary>
        /// True when the member's state has finished, or it has none. A ped that is gone counts
        /// as done, so the arrest never waits on it.
        /// </summary>
        public bool IsStateDone(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return true;
            }

            PedStateMachine machine;
            return !machines.TryGetValue(ped.Handle, out machine) || machine.IsStateDone();
        }

        /// <summary>A short label of the member's role and state for the log.</summary>
        public string GetTag(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return "[gone]";
            }

            string role;
            if (ped.Handle == trackedHandle)
            {
                role = "target";
            }
            else if (escortFilter != null && escortFilter(ped.Handle))
            {
                role = "escort";
            }
            else if (Contains(ped.Handle))
            {
                role = heldHandles.Contains(ped.Handle) ? "held" : "member";
            }
            else
            {
                role = "outside";
            }

            PedStateMachine machine;
            string state = machines.TryGetValue(ped.Handle, out machine) && machine.CurrentState != null
                ? machine.CurrentState.DisplayName
                : "none";
            return string.Format("[{0} {1}]", role, state);
        }

        /// <summary>
        /// One tick of the pool around the player. Dead, deleted and far members are dropped
        /// (kept handles, the tracked ped, pinned peds and escorts excepted); with collect set,
        /// officers near the player join unless excluded; members without a state are held back
        /// while the hold filter says so and let go otherwise; then every member's state runs.
        /// </summary>
        /// <param name="player">The player the arrest is about.</param>
        /// <param name="isKept">Handles never dropped for distance; may be null.</param>
        /// <param name="isHeldBack">Handles to hold back and never collect; may be null.</param>
        /// <param name="collect">Whether officers near the player join.</param>
        /// <param name="isLead">Handles that are never held back; may be null.</param>
        public void Update(Ped player, Func<int, bool> isKept, Func<int, bool> isHeldBack, bool collect, Func<int, bool> isLead)
        {
            if (player == null || !player.Exists())
            {
                return;
            }

            foreach (KeyValuePair<int, Ped> entry in members.ToList())
            {
                Ped ped = entry.Value;
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    Forget(entry.Key);
                    continue;
                }

                bool kept = entry.Key == trackedHandle
                    || pinnedHandles.Contains(entry.Key)
                    || (isKept != null && isKept(entry.Key))
                    || (escortFilter != null && escortFilter(entry.Key));
                if (!kept && ped.Position.DistanceTo(player.Position) > DropDistance)
                {
                    Release(entry.Key, false);
                }
            }

            if (collect)
            {
                foreach (Ped ped in PedQuery.GetNearbyPeds(player.Position, CollectRadius))
                {
                    if (members.Count >= MaxMembers)
                    {
                        break;
                    }

                    if (ped == null || Contains(ped.Handle) || !IsUsable(ped) || !IsOfficer(ped))
                    {
                        continue;
                    }

                    if (isHeldBack != null && isHeldBack(ped.Handle))
                    {
                        continue;
                    }

                    Add(ped);
                }
            }

            foreach (Ped ped in members.Values.ToList())
            {
                if (machines.ContainsKey(ped.Handle))
                {
                    continue;
                }

                bool hold = isHeldBack != null && isHeldBack(ped.Handle) && !(isLead != null && isLead(ped.Handle));
                if (hold)
                {
                    Hold(ped, player);
                }
                else
                {
                    LetGo(ped);
                }
            }

            foreach (PedStateMachine machine in machines.Values.ToList())
            {
                machine.Update(DebugUtils.IsActive);
            }
        }

        /// <summary>True when a ped in a hostile state stands within the radius of the player.</summary>
        public bool IsNearHostile(Ped player, float radius)
        {
            if (player == null || !player.Exists())
            {
                return false;
            }

            return PedStateRegistry.IsHostileNear(player.Position, radius);
        }

        /// <summary>True when a live member is fighting the player.</summary>
        public bool IsAnyFighting(Ped player)
        {
            if (player == null || !player.Exists())
            {
                return false;
            }

            return GetPeds().Any(ped => Function.Call<bool>(Hash.IS_PED_IN_COMBAT, ped.Handle, player.Handle));
        }

        /// <summary>
        /// Lets every member act on its own again: states are stopped and holds lifted, while
        /// the members stay in the pool.
        /// </summary>
        public void Suspend()
        {
            StopStates();
            foreach (Ped ped in members.Values.ToList())
            {
                LetGo(ped);
            }
        }

        /// <summary>
        /// Readies the pool for a new arrest of the player: states are stopped, holds lifted and
        /// members far from the player dropped.
        /// </summary>
        public void Reset(Ped player)
        {
            Suspend();
            if (player == null || !player.Exists())
            {
                return;
            }

            foreach (KeyValuePair<int, Ped> entry in members.ToList())
            {
                if (entry.Value == null || !entry.Value.Exists() || entry.Value.Position.DistanceTo(player.Position) > DropDistance)
                {
                    Forget(entry.Key);
                }
            }
        }

        /// <summary>The usable member nearest the player, one on foot first; null when none.</summary>
        public Ped FindNearest(Ped player)
        {
            if (player == null || !player.Exists())
            {
                return null;
            }

            List<Ped> usable = GetPeds().Where(IsUsable).OrderBy(ped => ped.Position.DistanceTo(player.Position)).ToList();
            return usable.FirstOrDefault(ped => !ped.IsInVehicle()) ?? usable.FirstOrDefault();
        }

        /// <summary>
        /// Drops one member. Its state stops, its hold is lifted and, when asked, its tasks are
        /// cleared so it goes back to its own behaviour.
        /// </summary>
        public void Release(int handle, bool clearTasks)
        {
            Ped ped;
            if (!members.TryGetValue(handle, out ped))
            {
                return;
            }

            LetGo(ped);
            if (clearTasks && ped != null && ped.Exists() && !ped.IsDead)
            {
                ped.Task.ClearAll();
            }

            Forget(handle);
        }

        /// <summary>
        /// Drops every member but the one with the kept handle (0 keeps none), and forgets the
        /// bound interaction.
        /// </summary>
        public void ReleaseAll(bool clearTasks, int keepHandle)
        {
            foreach (int handle in members.Keys.ToList())
            {
                if (handle != 0 && handle == keepHandle)
                {
                    continue;
                }

                Release(handle, clearTasks);
            }

            boundInteraction = null;
            escortFilter = null;
        }

        /// <summary>A ped that exists, lives, is not the player and is not ragdolling.</summary>
        public static bool IsUsable(Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !ped.IsRagdoll;
        }

        /// <summary>A ped of the police, by its game type or its gang.</summary>
        public bool IsOfficer(Ped ped)
        {
            return WitnessDetector.IsLawEnforcementPed(ped) || PedQuery.GetGangId(config, ped) == GangId.Cop;
        }

        private void Add(Ped ped)
        {
            if (!members.ContainsKey(ped.Handle))
            {
                members[ped.Handle] = ped;
            }
        }

        private void Hold(Ped ped, Ped player)
        {
            if (!heldHandles.Add(ped.Handle))
            {
                return;
            }

            ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
            Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, ped.Handle, player.Handle, -1);
        }

        private void LetGo(Ped ped)
        {
            if (ped == null || !heldHandles.Remove(ped.Handle) || !ped.Exists())
            {
                return;
            }

            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
            ped.BlockPermanentEvents = false;
            ped.Task.ClearAll();
        }

        private void StopStates()
        {
            foreach (KeyValuePair<int, PedStateMachine> entry in machines.ToList())
            {
                StopState(entry.Value);
            }

            machines.Clear();
        }

        private static void StopState(PedStateMachine machine)
        {
            machine.SetState(null);
            PedStateRegistry.UnregisterState(machine.Ped, machine);
        }

        private void Forget(int handle)
        {
            PedStateMachine machine;
            if (machines.TryGetValue(handle, out machine))
            {
                StopState(machine);
                machines.Remove(handle);
            }

            heldHandles.Remove(handle);
            pinnedHandles.Remove(handle);
            members.Remove(handle);
        }
    }
}
