using System;
using System.Collections.Generic;
using System.Linq;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;

namespace Support
{
    /// <summary>
    /// Central registry of the script: the running interactions, the peds and vehicles the script
    /// holds or reserves, the gang each ped belongs to, and the hooks other parts plug in. All state
    /// is static and keyed by entity handle; PruneInvalid drops handles whose entity is gone.
    /// </summary>
    public static partial class PedQuery
    {
        /// <summary>
        /// Every interaction the script runs, in start order. The script adds and removes entries
        /// itself; nothing here changes the list, so callers may loop over it while ending them.
        /// </summary>
        public static readonly List<Interaction> ActiveInteractions = new List<Interaction>();

        /// <summary>The same list as ActiveInteractions.</summary>
        public static List<Interaction> gyi => ActiveInteractions;

        /// <summary>The same list as ActiveInteractions.</summary>
        public static List<Interaction> RunningInteractions => ActiveInteractions;

        /// <summary>The same list as ActiveInteractions.</summary>
        public static List<Interaction> Interactions => ActiveInteractions;

        /// <summary>Per-ped aggression stamps, written by the script when a fight is provoked.</summary>
        public static readonly Dictionary<int, PedCooldown> PedCooldowns = new Dictionary<int, PedCooldown>();

        /// <summary>Handles of peds a quest owns; they are never taken for other work.</summary>
        public static readonly HashSet<int> QuestPeds = new HashSet<int>();

        /// <summary>Handles that no scan may pick, whatever their gang.</summary>
        public static readonly HashSet<int> ExcludedPeds = new HashSet<int>();

        // Hooks the squad controller sets and clears (ConvoyController).

        /// <summary>Adds a ped to the player's squad; true when it joined.</summary>
        public static Func<Ped, bool> gxp;

        /// <summary>True when the ped follows the player's squad.</summary>
        public static Func<Ped, bool> gxq;

        /// <summary>True when squad logic must leave the ped alone this frame.</summary>
        public static Func<Ped, bool> gxr;

        /// <summary>Gives a squad member an order by name.</summary>
        public static Action<Ped, string> gxs;

        /// <summary>Takes a ped out of the player's squad.</summary>
        public static Action<Ped> gxt;

        /// <summary>Shows the paid-service prompt: asker, target, amount, on pay, on refuse, on surrender.</summary>
        public static Action<Ped, Ped, int, Action<int>, Action, Action> gxv;

        /// <summary>Closes the prompt shown for a ped.</summary>
        public static Action<Ped> gxw;

        /// <summary>Sends a released gang ped back to a spot of its faction; false when there is none.</summary>
        public static Func<Ped, GangId, bool> gxu;

        /// <summary>True while the script shows something the player is busy with (menus, scenes, prompts).</summary>
        public static Func<bool> gxx;

        /// <summary>The prompt a racket demand shows; the same hook as gxv.</summary>
        public static Action<Ped, Ped, int, Action<int>, Action, Action> BeginPickpocketPrompt { get => gxv; set => gxv = value; }

        /// <summary>Closes the racket prompt; the same hook as gxw.</summary>
        public static Action<Ped> EndPickpocketPrompt { get => gxw; set => gxw = value; }

        /// <summary>Takes over a surrendering racketeer; the same hook as gxp.</summary>
        public static Func<Ped, bool> PickpocketSurrenderHandler { get => gxp; set => gxp = value; }

        /// <summary>Set while the player drops every fight (peds stop targeting the player).</summary>
        public static bool gxn;

        /// <summary>Set by the script while an arrest session runs.</summary>
        public static bool IsArrestSessionActive;

        /// <summary>Set to keep the player out of every interaction's sides.</summary>
        public static bool InvolvementSuppressed;

        /// <summary>Live event count, written by the encounter registry each tick.</summary>
        public static int ActiveEventCount;

        /// <summary>Live encounter count, written by the encounter registry each tick.</summary>
        public static int ActiveEncounterCount;

        // Hidden names (decorators, tags, groups and types); blank placeholders.

        /// <summary>Name of the int decorator the script registers at start and puts on the peds it manages.</summary>
        public static string gxj = "";

        /// <summary>Decorator on peds the script manages; the decorator registered as gxj.</summary>
        public static string ManagedDecorator => gxj;

        /// <summary>Decorator that keeps a ped out of every pick.</summary>
        public static string ExcludeDecorator = "";

        /// <summary>Tag of a ped claimed by another job.</summary>
        public static string ClaimedMarker = "";

        /// <summary>Tag of a ped reserved for a job.</summary>
        public static string ReservationTag = "";

        /// <summary>Tag of a ped reserved for recruiting.</summary>
        public static string ReservedTag = "";

        /// <summary>State name of peds bound to another script's state.</summary>
        public static string ScriptBoundState = "";

        /// <summary>Scenario of security guards.</summary>
        public static string scenarioSecurityGuard = "";

        /// <summary>Relationship group of law peds.</summary>
        public static string LawGroup = "";

        /// <summary>Group type of police factions.</summary>
        public static string FACTION_TYPE_POLICE = "";

        /// <summary>Scenarios ambient cops stand in.</summary>
        public static string[] AmbientCopScenarios = new string[0];

        /// <summary>Config flags that mark a ped as reset from a gang's hostility.</summary>
        public static int[] ExternalGangResetFlags = new int[0];

        private static Config activeConfig;

        /// <summary>The config passed to Update, or the one PedUtils holds.</summary>
        private static Config ActiveConfig => activeConfig ?? PedUtils.ActiveConfig;

        /// <summary>Clears every registry; the script calls it once when it starts.</summary>
        public static void ResetAll()
        {
            ClearTracked();
            ClearCooldowns();
            ClearQueues();
            assignedGangs.Clear();
        }

        /// <summary>Per-tick upkeep: remembers the config, ends expired holds and signals.</summary>
        public static void Update(Config config)
        {
            if (config != null)
            {
                activeConfig = config;
            }

            int now = Game.GameTime;
            foreach (int handle in reservations.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
            {
                reservations.Remove(handle);
            }

            foreach (int handle in checkedPeds.Where(kv => now - kv.Value >= CheckedPedCooldownMs).Select(kv => kv.Key).ToList())
            {
                checkedPeds.Remove(handle);
            }

            UpdateSignals(now);
        }

        /// <summary>Drops every entry whose entity no longer exists.</summary>
        public static void PruneInvalid()
        {
            foreach (int handle in KnownPedHandles().Where(h => !EntityExists(h)).ToList())
            {
                ForgetHandle(handle);
            }

            foreach (int handle in KnownVehicleHandles().Where(h => !EntityExists(h)).ToList())
            {
                ForgetVehicle(handle);
            }

            PedCooldowns.Keys.Where(h => !EntityExists(h)).ToList().ForEach(h => PedCooldowns.Remove(h));
            QuestPeds.RemoveWhere(h => !EntityExists(h));
            ExcludedPeds.RemoveWhere(h => !EntityExists(h));
        }

        /// <summary>Hands back the peds whose deferred getaway is due.</summary>
        public static void ProcessPending()
        {
            PedTracker.ExpireStaleEntries(Game.GameTime, ActiveConfig);
        }

        /// <summary>Clears everything and unhooks the script's own hooks.</summary>
        public static void Shutdown()
        {
            ResetAll();
            gxu = null;
            gxx = null;
            gxn = false;
            IsArrestSessionActive = false;
            ActiveEventCount = 0;
            ActiveEncounterCount = 0;
        }

        /// <summary>Forgets the aggression stamps and the checked-ped marks.</summary>
        public static void ClearCooldowns()
        {
            PedCooldowns.Clear();
            checkedPeds.Clear();
            watchStarts.Clear();
        }

        /// <summary>Forgets every held ped, vehicle, seat and tag.</summary>
        public static void ClearTracked()
        {
            reservations.Clear();
            pedTags.Clear();
            stateTags.Clear();
            managedHandles.Clear();
            assignedPeds.Clear();
            victims.Clear();
            vehiclePreferences.Clear();
            heldVehicles.Clear();
            vehicleTags.Clear();
            lawVehicles.Clear();
            reservedSeats.Clear();
            signals.Clear();
        }

        /// <summary>Empties the deferred getaway queue.</summary>
        public static void ClearQueues()
        {
            PedTracker.ClearAll();
        }

        /// <summary>True while the player is busy: a script prompt or scene, an arrest session, a pause or no control.</summary>
        public static bool IsPlayerOccupied()
        {
            return IsBlockingActivityActive() || IsGameBusy() || Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, Game.Player.Handle, true);
        }

        /// <summary>Same as IsPlayerOccupied.</summary>
        public static bool IsPlayerBusy() => IsPlayerOccupied();

        /// <summary>True while an arrest session runs or the script shows the player something (gxx).</summary>
        public static bool IsBlockingActivityActive() => IsArrestSessionActive || (gxx != null && gxx());

        /// <summary>True while the pause menu is open or the player is not in play.</summary>
        public static bool IsGameBusy()
        {
            return Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE) || !Function.Call<bool>(Hash.IS_PLAYER_PLAYING, Game.Player.Handle);
        }

        /// <summary>True while new events must wait: the game is busy or a blocking activity runs.</summary>
        public static bool IsSuspended() => IsGameBusy() || IsBlockingActivityActive();

        /// <summary>True while the encounter registry reports a live event or encounter.</summary>
        public static bool IsAnyEncounterActive() => ActiveEventCount > 0 || ActiveEncounterCount > 0;

        private static bool EntityExists(int handle)
        {
            return handle != 0 && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle);
        }

        private static bool IsValid(Ped ped)
        {
            return ped != null && ped.Exists();
        }

        private static bool IsValid(Vehicle vehicle)
        {
            return vehicle != null && vehicle.Exists();
        }

        private static IEnumerable<int> KnownPedHandles()
        {
            return reservations.Keys.Concat(pedTags.Keys).Concat(stateTags.Keys).Concat(managedHandles)
                .Concat(assignedPeds).Concat(assignedGangs.Keys).Concat(checkedPeds.Keys)
                .Concat(victims).Concat(vehiclePreferences.Keys).Concat(watchStarts.Keys).Distinct();
        }

        private static IEnumerable<int> KnownVehicleHandles()
        {
            return heldVehicles.Concat(vehicleTags.Keys).Concat(lawVehicles).Concat(reservedSeats.Keys).Concat(signals.Keys).Distinct();
        }
    }

    /// <summary>Aggression stamps of one ped, in game milliseconds.</summary>
    public sealed class PedCooldown
    {
        /// <summary>When the ped last provoked a fight.</summary>
        public int LastAsAggressorTime;

        /// <summary>When the ped was last the target of one.</summary>
        public int LastInteractionTime;
    }
}
