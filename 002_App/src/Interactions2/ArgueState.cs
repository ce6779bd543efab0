using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Native;
using InteractAI.Interfaces;
using InteractAI.Models;
using InteractAI.States.Social;
using InteractEngine.GTA;
using InteractV.Configuration;
using InteractV.Runtime;
using Support;

namespace Interactions2
{
    /// <summary>
    /// An argument with the target, run by the AI library's <see cref="StateArgue"/>: the ped
    /// faces the target and says the lines the action schedules (bank, delay, chance), filling
    /// silences with angry chatter, until Duration has passed. Without scheduled lines the
    /// argument opens with a line of the given bank.
    /// </summary>
    internal class ArgueState : StateBase
    {
        private readonly Ped target;
        private readonly Config config;
        private readonly string openingBank;
        private readonly ActorAction action;
        private StateArgue argue;

        public ArgueState(Ped ped, int duration, Ped target, Config config, string openingBank, ActorAction action)
            : base(ped, duration)
        {
            this.target = target;
            this.config = config;
            this.openingBank = openingBank;
            this.action = action;
            CurrentTarget = target;
        }

        public override string DisplayName => argue?.DisplayName ?? "ARGUE";

        public override Color DebugColor => Color.OrangeRed;

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            // Built on entry, so the argument's own clock starts when the state does.
            PedAgent self = new PedAgent(Ped, config);
            PedAgent other = target != null && target.Exists() ? new PedAgent(target, config) : null;
            argue = new StateArgue(self, Duration, other, GameClock.Instance, BuildTimeline());
            argue.OnEnter();
            Status = argue.Status;
        }

        public override void Process()
        {
            if (argue == null || IsDone)
            {
                return;
            }
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            argue.Process();
            Status = argue.Status;
            if (argue.IsDone)
            {
                IsDone = true;
            }
        }

        public override void OnExit()
        {
            argue?.OnExit();
            if (Ped != null && Ped.Exists())
            {
                Function.Call(Hash.TASK_CLEAR_LOOK_AT, Ped.Handle);
            }
        }

        private List<StateArgue.SpeechEntry> BuildTimeline()
        {
            List<StateArgue.SpeechEntry> timeline = new List<StateArgue.SpeechEntry>();
            if (action != null && action.SpeechSchedule != null)
            {
                foreach (ScheduledSpeech speech in action.SpeechSchedule)
                {
                    if (speech != null && !string.IsNullOrEmpty(speech.BankName))
                    {
                        timeline.Add(new StateArgue.SpeechEntry { Bank = speech.BankName, TriggerTime = speech.Delay, Chance = speech.Chance });
                    }
                }
            }
            if (timeline.Count == 0 && !string.IsNullOrEmpty(openingBank))
            {
                timeline.Add(new StateArgue.SpeechEntry { Bank = openingBank, TriggerTime = 0, Chance = 100 });
            }
            return timeline;
        }

        /// <summary>
        /// A ped as the AI library's agent. LOOK_AT turns the ped's head to the other agent;
        /// PLAY_SPEECH says a line of the named speech bank, or the name itself as a speech line
        /// when the config has no such bank.
        /// </summary>
        private sealed class PedAgent : IAgent
        {
            private const int LookRetaskMs = 2000;

            private readonly Ped ped;
            private readonly Config config;
            private int lookHandle;
            private int nextLookTime;

            public PedAgent(Ped ped, Config config)
            {
                this.ped = ped;
                this.config = config;
            }

            public string AgentId => ped.Handle.ToString();

            public bool IsAlive => ped != null && ped.Exists() && !ped.IsDead;

            public bool IsArmed => IsAlive && ped.Weapons.Current != null && ped.Weapons.Current.Hash != WeaponHash.Unarmed;

            public float DistanceTo(IAgent other)
            {
                PedAgent agent = other as PedAgent;
                if (!IsAlive || agent == null || !agent.IsAlive)
                {
                    return float.MaxValue;
                }
                return ped.Position.DistanceTo(agent.ped.Position);
            }

            public void ExecuteAction(string actionType, object parameters = null)
            {
                if (!IsAlive)
                {
                    return;
                }
                if (actionType == "LOOK_AT")
                {
                    PedAgent other = parameters as PedAgent;
                    if (other == null || !other.IsAlive)
                    {
                        return;
                    }
                    // The library asks every tick; the look is given again only for a new target
                    // or once the last one has run a while.
                    if (other.ped.Handle != lookHandle || Game.GameTime >= nextLookTime)
                    {
                        Function.Call(Hash.TASK_LOOK_AT_ENTITY, ped.Handle, other.ped.Handle, -1, 0x0800, 2);
                        lookHandle = other.ped.Handle;
                        nextLookTime = Game.GameTime + LookRetaskMs;
                    }
                }
                else if (actionType == "PLAY_SPEECH")
                {
                    string line = parameters as string;
                    if (string.IsNullOrEmpty(line))
                    {
                        return;
                    }
                    if (config != null && config.SpeechBanks != null && config.SpeechBanks.ContainsKey(line))
                    {
                        PedSpeech.SpeakBank(ped, config, line);
                    }
                    else
                    {
                        PedSpeech.PlaySpeech(ped, line);
                    }
                }
            }
        }
    }
}
