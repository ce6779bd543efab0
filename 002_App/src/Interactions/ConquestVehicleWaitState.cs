/*
 * Keeps a ped idling in a scenario while it waits for a vehicle. A leader first plays a call
 * scenario for ConquestVehicleLeaderCallMs (10 s by default) and then switches to the wait
 * scenario, while other peds start waiting at once. Both scenarios are picked once at construction
 * from config lists or string-table defaults. Every 2.5 s Process re-applies the current scenario
 * if the ped has dropped out of it. The only completion set here is the ped going missing or
 * dying, and the base duration is int.MaxValue.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Runtime;
using Localization;

namespace Interactions
{
    internal sealed class ConquestVehicleWaitState : StateBase
    {
        private readonly Config config;
        private readonly bool isLeader;
        private readonly string waitScenario;
        private readonly string callScenario;
        /// <summary>
        /// OnEnter sets this true at once for non-leaders, so only a leader ever shows the calling
        /// name and status.
        /// </summary>
        private bool callFinished;
        private int nextCheckAt;

        public override string DisplayName => isLeader && !callFinished ? StringTable.GetString12216() : StringTable.GetString12215();
        public override Color DebugColor => Color.DeepSkyBlue;

        public ConquestVehicleWaitState(Ped ped, Config config, bool isLeader, System.Random rng) : base(ped, int.MaxValue)
        {
            this.config = config;
            this.isLeader = isLeader;
            // One generator serves both picks, so the two scenarios are drawn independently.
            System.Random random = rng ?? new System.Random();
            this.waitScenario = PickScenario(config?.ConquestVehicleWaitScenarios, StringTable.DefaultWaitScenario(), random);
            this.callScenario = PickScenario(config?.ConquestVehicleCallScenarios, StringTable.DefaultCallScenario(), random);
        }

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            Ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, false);
            ApplyScenario(isLeader ? this.callScenario : this.waitScenario);
            callFinished = !isLeader;
            nextCheckAt = Game.GameTime + 2500;
            Status = isLeader ? StringTable.GetString12218() : StringTable.GetString12217();
        }

        public override void Process()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            if (isLeader && !callFinished)
            {
                // A negative config value is clamped to 0, which switches to waiting on the first
                // Process call.
                int callMs = Math.Max(0, config?.ConquestVehicleLeaderCallMs ?? 10000);
                if (Game.GameTime - StartTime >= callMs)
                {
                    callFinished = true;
                    ApplyScenario(this.waitScenario);
                    Status = StringTable.GetString12217();
                    nextCheckAt = Game.GameTime + 2500;
                    // Returns after switching so the periodic check starts fresh and does not
                    // re-apply right away.
                    return;
                }
            }

            if (Game.GameTime < nextCheckAt) return;
            nextCheckAt = Game.GameTime + 2500;
            if (!Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, Ped.Handle))
                ApplyScenario(isLeader && !callFinished ? this.callScenario : this.waitScenario);
        }

        public override void OnExit()
        {
            // Clears tasks only if a scenario is still running, leaving any other task alone.
            if (Ped != null && Ped.Exists() && Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, Ped.Handle))
            {
                Ped.Task.ClearAll();
            }
        }

        public override bool CheckCompletion() => IsDone;

        private void ApplyScenario(string scenario)
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead || string.IsNullOrWhiteSpace(scenario)) return;
            // Clears tasks and switches the current weapon to the fixed hash before the scenario
            // starts.
            Ped.Task.ClearAll();
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, 2725352035u, true);
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, Ped.Handle, scenario, 0, true);
        }

        private static string PickScenario(string[] scenarios, string fallback, System.Random random)
        {
            // Entries are not checked, so a blank entry makes ApplyScenario do nothing.
            if (scenarios == null || scenarios.Length == 0) return fallback;
            return scenarios[random.Next(scenarios.Length)];
        }
    }
}
