/*
 * Creates the peds of a gang at a list of slots and returns the ones that were created. Slots
 * marked for a scenario are grouped by distance, and each member gets a scenario chosen from the
 * group size; the other slots get a ped that wanders off. The caller can also receive the scenario
 * chosen for each ped handle and a list, indexed by slot, where slots that failed stay null.
 * keepControl decides whether scenario peds are handed back to the game and block events. One
 * shared Random drives model and scenario choice.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using Localization;

namespace Support
{
    // Cria os membros de uma gangue nas vagas dadas: os que ficam parados
    // recebem um cenário (agrupados por proximidade), os demais saem andando.
    internal static class GangPedSpawner
    {
        public static string PickRandomName(Random random)
        {
            // With no Random given, the shared Rng is used.
            return AllScenarios[(random ?? Rng).Next(AllScenarios.Length)];
        }

        public static List<Ped> SpawnGangMembers(
            Config config,
            GangProfile profile,
            List<(Vector3 Position, float Heading, bool UseScenario)> slots,
            bool keepControl = false,
            IDictionary<int, string> scenarioByHandle = null,
            IList<Ped> pedsBySlot = null
        )
        {
            List<Ped> spawned = new List<Ped>();
            // Null or empty input returns an empty list and leaves pedsBySlot untouched.
            if (config == null || profile == null || slots == null || slots.Count == 0)
                return spawned;

            if (pedsBySlot != null)
            {
                // Pads the list with nulls so every slot index can be written; for example, 2
                // existing entries and 5 slots gives 3 added nulls. Existing entries are kept and
                // never trimmed.
                while (pedsBySlot.Count < slots.Count)
                {
                    pedsBySlot.Add(null);
                }
            }

            List<int> modelHashes = PedUtils.GetModelHashesForGang(config, profile.GangId);
            // A gang with no models logs a message and spawns nothing.
            if (modelHashes.Count == 0)
            {
                DebugUtils.Log(config, StringTable.TextSlot4398() + profile.RefName + StringTable.TextSlot4399());
                return spawned;
            }

            List<(Vector3 Position, float Heading, int Index)> scenarioSlots = new List<(Vector3 Position, float Heading, int Index)>();
            List<(Vector3 Position, float Heading, int Index)> wanderSlots = new List<(Vector3 Position, float Heading, int Index)>();
            // Each slot keeps its original index after the split, so pedsBySlot is filled in the
            // caller's slot order.
            for (int index = 0; index < slots.Count; index++)
            {
                (Vector3 Position, float Heading, bool UseScenario) slot = slots[index];
                if (slot.UseScenario)
                {
                    scenarioSlots.Add((slot.Position, slot.Heading, index));
                }
                else
                {
                    wanderSlots.Add((slot.Position, slot.Heading, index));
                }
            }

            // Slots within 5 m of a cluster's first slot share a cluster, and the cluster size
            // decides each member's scenario.
            foreach (List<(Vector3 Position, float Heading, int Index)> cluster in GroupByDistance(scenarioSlots, 5f))
            {
                for (int member = 0; member < cluster.Count; member++)
                {
                    string scenario = PickScenario(cluster.Count, member);
                    // With keepControl false, the ped is released to the game and blocks events;
                    // with true, it is neither released nor blocking.
                    Ped ped = SpawnScenarioPed(profile, modelHashes, cluster[member].Position, cluster[member].Heading, scenario, !keepControl, !keepControl);
                    // A failed spawn is skipped, so its pedsBySlot entry stays null and it is not
                    // counted.
                    if (ped != null)
                    {
                        DebugUtils.Log(config, string.Format(StringTable.TextSlot4400(), ped.Handle, scenario, cluster.Count));
                        if (scenarioByHandle != null)
                        {
                            // Written by handle, so a repeated handle overwrites the earlier
                            // scenario.
                            scenarioByHandle[ped.Handle] = scenario;
                        }
                        if (pedsBySlot != null)
                        {
                            pedsBySlot[cluster[member].Index] = ped;
                        }
                        spawned.Add(ped);
                    }
                }
            }

            foreach ((Vector3 Position, float Heading, int Index) slot in wanderSlots)
            {
                // Each ped gets its own random model, so models can repeat within a gang.
                int modelHash = modelHashes[Rng.Next(modelHashes.Count)];
                Model model = new Model(modelHash);
                // Waits up to 1500 ms for the model; if it does not load, the model is released
                // and this slot is skipped.
                if (!model.Request(1500))
                {
                    model.MarkAsNoLongerNeeded();
                    continue;
                }

                Ped ped = World.CreatePed(model, slot.Position, 0f);
                // The model is released as soon as the ped exists; the ped keeps its own reference
                // to it.
                model.MarkAsNoLongerNeeded();
                if (ped == null)
                    continue;

                PedUtils.ApplyGangRelationship(ped, profile);
                // Law combat attributes are added only when the profile's group type matches this
                // string, ignoring case.
                if (string.Equals(profile.GroupType, StringTable.TextSlot851(), StringComparison.OrdinalIgnoreCase))
                {
                    PedUtils.ApplyLawCombatAttributes(ped);
                }
                PedUtils.ApplyLoadout(ped, profile, false, null);
                // Unlike scenario peds, wanderers react to events.
                ped.BlockPermanentEvents = false;
                ped.Task.Wander(40000f, false);
                // The ped is handed to the game at once, but it is still recorded and returned.
                ped.MarkAsNoLongerNeeded();
                if (pedsBySlot != null)
                {
                    pedsBySlot[slot.Index] = ped;
                }
                spawned.Add(ped);
            }

            // Logs how many peds were created against how many slots were given.
            DebugUtils.Log(config, string.Format(StringTable.TextSlot4401(), spawned.Count, slots.Count, profile.RefName));
            return spawned;
        }

        /// <summary>
        /// A lone member gets a solo scenario, groups of 2 or 3 get group scenarios, and larger
        /// groups mix them. For example, in a group of 5, members 0 to 3 each have an even chance
        /// of a group or a crowd scenario, and member 4 always gets the fixed scenario returned
        /// below.
        /// </summary>
        private static string PickScenario(int groupSize, int member)
        {
            if (groupSize == 1)
                return SoloScenarios[Rng.Next(SoloScenarios.Length)];

            if (groupSize <= 3)
                return GroupScenarios[Rng.Next(GroupScenarios.Length)];

            if (member == groupSize - 1)
                return StringTable.TextSlot4402();

            if (Rng.Next(2) != 0)
                return GroupScenarios[Rng.Next(GroupScenarios.Length)];

            return CrowdScenarios[Rng.Next(CrowdScenarios.Length)];
        }

        // Agrupa as vagas que ficam dentro do raio da primeira vaga de cada grupo.
        private static List<List<(Vector3 Position, float Heading, int Index)>> GroupByDistance(List<(Vector3 Position, float Heading, int Index)> slots, float radius)
        {
            List<List<(Vector3 Position, float Heading, int Index)>> clusters = new List<List<(Vector3 Position, float Heading, int Index)>>();
            bool[] used = new bool[slots.Count];
            // The grouping is greedy and depends on order, and distances are measured only from
            // each cluster's first slot. For example, with slots at 0, 4 and 8 m on a line and
            // radius 5, the first two form a cluster and the third stands alone, because it is 8 m
            // from the first. Two members of one cluster can therefore be up to 10 m apart.
            for (int first = 0; first < slots.Count; first++)
            {
                if (used[first])
                    continue;

                List<(Vector3 Position, float Heading, int Index)> cluster = new List<(Vector3 Position, float Heading, int Index)> { slots[first] };
                used[first] = true;
                for (int other = first + 1; other < slots.Count; other++)
                {
                    if (used[other])
                        continue;

                    if (slots[first].Position.DistanceTo(slots[other].Position) <= radius)
                    {
                        cluster.Add(slots[other]);
                        used[other] = true;
                    }
                }
                clusters.Add(cluster);
            }
            return clusters;
        }

        /// <summary>
        /// The ped is created facing 0, and the scenario task receives the slot heading.
        /// </summary>
        private static Ped SpawnScenarioPed(GangProfile profile, List<int> modelHashes, Vector3 position, float heading, string scenario, bool releaseToGame = true, bool blockEvents = true)
        {
            int modelHash = modelHashes[Rng.Next(modelHashes.Count)];
            Model model = new Model(modelHash);
            if (!model.Request(1500))
            {
                model.MarkAsNoLongerNeeded();
                return null;
            }

            Ped ped = World.CreatePed(model, position, 0f);
            model.MarkAsNoLongerNeeded();
            if (ped == null)
                return null;

            // The blocking choice is set through both the property and the native call.
            ped.BlockPermanentEvents = blockEvents;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, blockEvents);
            PedUtils.ApplyGangRelationship(ped, profile);
            PedUtils.ApplyLoadout(ped, profile, false, null);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, ped.Handle, 128, true);
            Function.Call(Hash.TASK_START_SCENARIO_AT_POSITION, ped.Handle, scenario, position.X, position.Y, position.Z, heading, -1, false, true);
            // With releaseToGame false, the script keeps ownership of the ped, so it is not marked
            // as no longer needed.
            if (releaseToGame)
            {
                ped.MarkAsNoLongerNeeded();
            }
            return ped;
        }

        /// <summary>
        /// Shared by every call, and by PickRandomName when it is given no Random.
        /// </summary>
        private static readonly Random Rng = new Random();

        private static readonly string[] SoloScenarios = new string[]
        {
            StringTable.TextSlot4402(),
            StringTable.TextSlot4403()
        };

        private static readonly string[] GroupScenarios = new string[]
        {
            StringTable.TextSlot1726(),
            StringTable.TextSlot4404(),
            StringTable.TextSlot4405(),
            StringTable.TextSlot4406(),
            StringTable.TextSlot4407()
        };

        private static readonly string[] CrowdScenarios = new string[]
        {
            StringTable.TextSlot4408(),
            StringTable.TextSlot1727(),
            StringTable.TextSlot1728(),
            StringTable.TextSlot4317()
        };

        /// <summary>
        /// Pool for PickRandomName; it mixes entries from the solo, group and crowd lists.
        /// </summary>
        private static readonly string[] AllScenarios = new string[]
        {
            StringTable.TextSlot1726(),
            StringTable.TextSlot4404(),
            StringTable.TextSlot4407(),
            StringTable.TextSlot4403(),
            StringTable.TextSlot4405(),
            StringTable.TextSlot4408(),
            StringTable.TextSlot1727(),
            StringTable.TextSlot1728()
        };
    }
}
