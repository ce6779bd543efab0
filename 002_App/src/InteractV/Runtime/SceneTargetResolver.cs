using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractAI.Models;
using InteractV.Models;
using Support;

namespace InteractV.Runtime
{
    /// <summary>
    /// Proporciona sensores espaciales y resolución de escena robusta (Bystanders y Roles).
    /// </summary>
    public static class SceneTargetResolver
    {
        public const string NearestCorpse = "nearest_corpse";
        public const string NearestIntruder = "nearest_intruder";
        public const string NearestCivilian = "nearest_civilian";

        private const float CORPSESEARCHRADIUS = 25.0f;
        private const float BYSTANDERSEARCHRADIUS = 7.0f;
        private const float CIVILIANSEARCHRADIUS = 12.0f;
        private const float INFINITEDISTANCE = 9999.0f;

        /// <summary>
        /// Calcula la distancia del agente a los roles clave de la escena.
        /// </summary>
        public static void FillSensors(Ped agent, SituationContext ctx, Interaction inter)
        {
            // Leaves the sensors untouched when there is no live agent, so old values remain.
            if (agent == null || !agent.Exists() || ctx == null) return;

            // Each Resolve call also claims its target for this agent under that selector.
            Ped nearestCorpse = Resolve(NearestCorpse, agent, inter);
            Ped nearestIntruder = Resolve(NearestIntruder, agent, inter);
            Ped nearestCivilian = Resolve(NearestCivilian, agent, inter);

            // A missing target reads as 9999 rather than being absent, so rules comparing
            // "distance below X" stay false.
            ctx.Sensors["dist_to_corpse"] = nearestCorpse != null ? agent.Position.DistanceTo(nearestCorpse.Position) : INFINITEDISTANCE;
            ctx.Sensors["dist_to_intruder"] = nearestIntruder != null ? agent.Position.DistanceTo(nearestIntruder.Position) : INFINITEDISTANCE;
            ctx.Sensors["dist_to_civilian"] = nearestCivilian != null ? agent.Position.DistanceTo(nearestCivilian.Position) : INFINITEDISTANCE;
            // Counts within 7 units, not the 12-unit civilian radius used for dist_to_civilian.
            ctx.Sensors["num_bystanders"] = (float)CountNearbyCivilians(agent, inter);
        }

        /// <summary>
        /// Resuelve quién ocupará determinado rol
        /// </summary>
        public static Ped Resolve(string selector, Ped agent, Interaction inter)
        {
            // "self" and empty selectors resolve to no ped; the caller is the target.
            if (string.IsNullOrEmpty(selector) || string.Equals(selector, "self", StringComparison.OrdinalIgnoreCase))
                return null;

            return ResolveRoleTarget(selector, agent, inter);
        }

        /// <summary>Compatibilidad: solo libera los objetivos reclamados por el agente en cada selector.</summary>
        public static void ReleaseAgent(int agentHandle)
        {
            // Only the per-selector claims are cleared here; corpse coverage needs
            // ReleaseAgentCoverage.
            foreach (var map in claimRegistry.Values)
            {
                // Keys are collected first because a Dictionary cannot be changed while it is
                // being enumerated.
                var owned = new List<int>();
                foreach (var kv in map)
                {
                    if (kv.Value == agentHandle) owned.Add(kv.Key);
                }
                foreach (var key in owned) map.Remove(key);
            }
        }

        // El marcado/limpieza de reservas de cadaver (EMS/coroner) vive en RoleAssigner.

        // ================================================================
        //  RESERVA PERSISTENTE ("TICKETS") DE COBERTURA DE CADAVERES
        //  (Evita la acumulacion infinita de bystanders reaccionando al
        //  mismo cadaver.)
        // ================================================================

        /// <summary>Marca un cadaver como ocupado/reservado por EMS o coroner (bloquea su asignacion a bystanders).</summary>
        public static void SetCorpseEmsReserved(int handle, bool reserved)
        {
            // Handles of entities that no longer exist are ignored, so stale handles never enter
            // the set.
            if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle)) return;
            if (reserved) emsReservedCorpses.Add(handle);
            else emsReservedCorpses.Remove(handle);
        }

        /// <summary>True si el cadaver esta apartado para EMS/coroner.</summary>
        public static bool IsCorpseEmsReserved(int handle)
        {
            return emsReservedCorpses.Contains(handle);
        }

        /// <summary>Marca un cadaver como "declarado muerto por EMS".</summary>
        public static void MarkCorpseEmsDeclaredDead(int handle)
        {
            if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle)) emsDeclaredDeadCorpses.Add(handle);
        }

        /// <summary>True si el cadaver fue declarado muerto por EMS.</summary>
        public static bool WasCorpseEmsDeclaredDead(int handle)
        {
            return emsDeclaredDeadCorpses.Contains(handle);
        }

        // Sobrecarga simple por compatibilidad
        public static Ped AcquireCorpseForCoverage(Ped agent, HashSet<int> visitedByAgent, float radius, int capacity, bool respectEmsReservation = false)
        {
            return AcquireCorpseForCoverage(agent, visitedByAgent, radius, capacity, out _, respectEmsReservation);
        }

        /// <summary>
        /// Adquiere el cadáver más cercano que aún tenga cupo (menos de <paramref name="capacity"/> agentes)
        /// y registra al agente en su lista de cobertura.
        /// El parámetro out informa si en el radio del agente hay algún cadáver válido
        /// (aunque no se pueda tomar por capacidad o reservación).
        /// </summary>
        public static Ped AcquireCorpseForCoverage(Ped agent, HashSet<int> visitedByAgent, float radius, int capacity, out bool anyCorpseInRange, bool respectEmsReservation = false)
        {
            // Set before any early return so the out value is always defined.
            anyCorpseInRange = false;
            if (agent == null || !agent.Exists()) return null;
            // Pruning first keeps dead agents from filling a corpse's capacity.
            PruneCorpseCoverage();

            // Barrido espacial limitado al radio indicado.
            Ped[] worldPeds = PedQuery.Nearby(agent.Position, radius);
            if (worldPeds == null) return null;

            Ped bestCorpse = null;
            float minDist = float.MaxValue;

            foreach (var p in worldPeds)
            {
                if (!IsHumanCorpse(p) || p.Handle == agent.Handle) continue;
                if (visitedByAgent != null && visitedByAgent.Contains(p.Handle)) continue;
                // Declared-dead bodies are skipped before anyCorpseInRange is set, so they don't
                // count as being in range.
                if (respectEmsReservation && emsDeclaredDeadCorpses.Contains(p.Handle)) continue; // Si ya fue declarado muerto por EMS, ya no es un cadaver reservable

                // Set before the reservation and capacity checks: a corpse that is in range but
                // full still reports true.
                anyCorpseInRange = true; // Encontramos un cadáver válido en el área

                // Si está reservado por EMS/coroner, no lo selecciona el protocolo universal
                if (respectEmsReservation && emsReservedCorpses.Contains(p.Handle)) continue;

                // Verificar capacidad de personajes adquiridos
                int currentAssignments = 0;
                if (corpseCoverage.TryGetValue(p.Handle, out var agentList))
                {
                    // A corpse this agent already covers is skipped, so repeated calls move the
                    // agent on to another corpse instead of returning the same one.
                    if (agentList.Contains(agent.Handle)) continue; // Ya soy el reservador primario
                    currentAssignments = agentList.Count;
                }

                // With capacity 2 and two agents listed, currentAssignments is 2 and the corpse is
                // passed over; capacity 0 or less never selects anything.
                if (currentAssignments < capacity)
                {
                    float d = agent.Position.DistanceTo(p.Position);
                    if (d < minDist)
                    {
                        minDist = d;
                        bestCorpse = p;
                    }
                }
            }

            if (bestCorpse != null)
            {
                // Registrar al agente en la cobertura del cadáver
                if (!corpseCoverage.TryGetValue(bestCorpse.Handle, out var list))
                {
                    list = new List<int>();
                    corpseCoverage[bestCorpse.Handle] = list;
                }
                // Guards against listing the same agent twice, which would use up two slots.
                if (!list.Contains(agent.Handle)) list.Add(agent.Handle);
            }

            return bestCorpse;
        }

        public static void ReleaseCorpseCoverage(int corpseHandle, int agentHandle)
        {
            if (corpseCoverage.TryGetValue(corpseHandle, out var agentList))
            {
                agentList.Remove(agentHandle);
                // Empty lists are removed so the map only holds corpses that someone covers.
                if (agentList.Count == 0) corpseCoverage.Remove(corpseHandle);
            }
        }

        /// <summary>
        /// Elimina un agente de todos los tickets/reservas de cadaveres (no solo del sensor de bystanders).
        /// Lo usan los servicios para liberar camillas/vehiculos cuando el agente ya no los usa.
        /// </summary>
        public static void ReleaseAgentCoverage(int agentHandle)
        {
            // Emptied keys are removed after the loop because the dictionary cannot be changed
            // while it is enumerated.
            var dead = new List<int>();
            foreach (var kv in corpseCoverage)
            {
                kv.Value.Remove(agentHandle);
                if (kv.Value.Count == 0) dead.Add(kv.Key);
            }
            foreach (var d in dead) corpseCoverage.Remove(d);
        }

        /// <summary>
        /// Barrido de mantenimiento de las reservas: elimina cadáveres y agentes que ya no existen
        /// y las coberturas que quedaron vacías.
        /// </summary>
        private static void PruneCorpseCoverage()
        {
            // Skips the native existence calls when nothing is tracked.
            if (corpseCoverage.Count == 0 && emsReservedCorpses.Count == 0 && emsDeclaredDeadCorpses.Count == 0) return;
            var dead = new List<int>();
            foreach (var kv in corpseCoverage)
            {
                if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, kv.Key)) { dead.Add(kv.Key); continue; }
                // Agents that despawned free their slot even while the corpse still exists.
                kv.Value.RemoveAll(a => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, a));
                if (kv.Value.Count == 0) dead.Add(kv.Key);
            }
            foreach (var d in dead) corpseCoverage.Remove(d);
            emsReservedCorpses.RemoveWhere(h => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, h));
            emsDeclaredDeadCorpses.RemoveWhere(h => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, h));
        }

        // ================================================================
        //  RESOLVERS INTERNOS SECCIONADOS POR ROL
        // ================================================================

        private static bool IsHumanCorpse(Ped p)
        {
            // IS_PED_HUMAN leaves out animal carcasses.
            return p != null && p.Exists() && p.IsDead
                   && Function.Call<bool>(Hash.IS_PED_HUMAN, p.Handle);
        }

        private static Ped ResolveRoleTarget(string selector, Ped agent, Interaction inter)
        {
            float radius = GetSearchRadius(selector);

            // Cada agente conserva el objetivo que ya reclamó; si no tiene ninguno en rango,
            // toma el candidato libre más cercano.
            var claimed = GetClaimMap(selector);
            // Drops claims whose target or owning agent no longer exists, so those targets become
            // free again.
            PruneClaimMap(claimed);

            var excludedPeds = GetExcludedRoles(inter);
            var worldPeds = PedQuery.Nearby(agent.Position, radius);

            if (worldPeds == null) return null;

            Ped bestCandidate = null;
            float minDist = float.MaxValue;
            Ped fallbackCandidate = null;
            float fallbackMinDist = float.MaxValue;

            foreach (var p in worldPeds)
            {
                if (!IsValidCandidate(selector, p, agent, excludedPeds)) continue;
                float d = agent.Position.DistanceTo(p.Position);

                // A target claimed by another agent is never chosen; one this agent already holds
                // wins over any closer free ped.
                if (claimed.TryGetValue(p.Handle, out int owner))
                {
                    if (owner == agent.Handle && d < minDist)
                    {
                        minDist = d;
                        bestCandidate = p;
                    }
                }
                else
                {

                    if (d < fallbackMinDist)
                    {
                        fallbackMinDist = d;
                        fallbackCandidate = p;
                    }
                }
            }

            // Keeps the existing claim when it is still in range; otherwise takes the nearest
            // unclaimed ped.
            Ped finalCandidate = bestCandidate ?? fallbackCandidate;

            if (finalCandidate != null)
            {

                // Claims are only added or refreshed here, never moved: a claim held by another
                // agent is left alone because that ped was never a candidate.
                claimed[finalCandidate.Handle] = agent.Handle;
            }

            return finalCandidate;
        }

        private static bool IsValidCandidate(string selector, Ped p, Ped agent, HashSet<int> excludedPeds)
        {
            if (p == null || !p.Exists()) return false;
            if (p.Handle == agent.Handle) return false;

            // Corpse targets skip the interaction exclusions and the fleeing, vehicle and ped-type
            // filters applied below.
            if (string.Equals(selector, NearestCorpse, StringComparison.OrdinalIgnoreCase))
            {
                // Cualquier ped humano muerto válido.
                return IsHumanCorpse(p);
            }

            // Exclusiones comunes para intrusos y civiles
            if (p.IsDead || p.IsPlayer) return false;

            // Solo peds humanos
            if (!Function.Call<bool>(Hash.IS_PED_HUMAN, p.Handle)) return false;

            if (p.IsInVehicle()) return false;
            // Leaders and allies of the current interaction are never picked as intruders or
            // civilians.
            if (excludedPeds.Contains(p.Handle)) return false;
            if (IsBlockingAgentScenarioState(p)) return false;
            if (p.IsFleeing) return false;

            return true;
        }

        private static int CountNearbyCivilians(Ped agent, Interaction inter)
        {
            var excluded = GetExcludedRoles(inter);
            var worldPeds = PedQuery.Nearby(agent.Position, BYSTANDERSEARCHRADIUS);
            if (worldPeds == null) return 0;

            int count = 0;
            foreach (var p in worldPeds)
            {
                if (IsValidCandidate(NearestCivilian, p, agent, excluded))
                    count++;
            }
            return count;
        }

        // ================================================================
        //  UTILIDADES DE REPARTO DE CLAIMS
        // ================================================================

        private static float GetSearchRadius(string selector)
        {
            // Intruders and any unknown selector fall back to the 7-unit radius.
            if (string.Equals(selector, NearestCorpse, StringComparison.OrdinalIgnoreCase)) return CORPSESEARCHRADIUS;
            if (string.Equals(selector, NearestCivilian, StringComparison.OrdinalIgnoreCase)) return CIVILIANSEARCHRADIUS;
            return BYSTANDERSEARCHRADIUS;
        }

        private static readonly Dictionary<string, Dictionary<int, int>> claimRegistry = 
            new Dictionary<string, Dictionary<int, int>>(StringComparer.OrdinalIgnoreCase);

        // Cobertura de cadaveres: [corpseHandle] = lista de agentes que lo tienen reservado como objetivo de proximidad
        private static readonly Dictionary<int, List<int>> corpseCoverage = new Dictionary<int, List<int>>();

        // Cadáveres reservados por EMS/Coroner: el protocolo universal de cadáveres (bystanders) no los toma.
        private static readonly HashSet<int> emsReservedCorpses = new HashSet<int>();

        // Cuerpos que ya fueron declarados muertos por EMS
        private static readonly HashSet<int> emsDeclaredDeadCorpses = new HashSet<int>();

        private static Dictionary<int, int> GetClaimMap(string selector)
        {
            if (!claimRegistry.TryGetValue(selector, out var map))
            {
                map = new Dictionary<int, int>();
                claimRegistry[selector] = map;
            }
            return map;
        }

        private static void PruneClaimMap(Dictionary<int, int> map)
        {
            if (map.Count == 0) return;
            var dead = new List<int>();

            foreach (var kv in map)
            {
                // Both the claimed ped (key) and the claiming agent (value) must still exist.
                if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, kv.Key) || !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, kv.Value))
                {
                    dead.Add(kv.Key);
                }
            }
            foreach (var d in dead) map.Remove(d);
        }

        private static HashSet<int> GetExcludedRoles(Interaction inter)
        {
            var set = new HashSet<int>();
            // With no interaction there is nothing to exclude; an empty set lets every ped
            // through.
            if (inter == null) return set;

            if (inter.LeaderA != null && inter.LeaderA.Exists()) set.Add(inter.LeaderA.Handle);
            if (inter.LeaderB != null && inter.LeaderB.Exists()) set.Add(inter.LeaderB.Handle);

            foreach (var allyA in inter.AlliesA)
            {
                if (allyA.Ped != null && allyA.Ped.Exists()) set.Add(allyA.Ped.Handle);
            }
            foreach (var allyB in inter.AlliesB)
            {
                if (allyB.Ped != null && allyB.Ped.Exists()) set.Add(allyB.Ped.Handle);
            }
            return set;
        }

        // ================================================================
        //  RESERVA STATE
        // ================================================================

        private static bool IsBlockingAgentScenarioState(Ped ped)
        {
            // Peds whose GET_PED_TYPE is 6, 27, 28 or 29 are rejected as intruders and civilians.
            int state = Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle);
            return state == 6 || state == 27 || state == 28 || state == 29;
        }
    }
}
