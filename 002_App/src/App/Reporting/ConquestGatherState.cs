using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Models;
using InteractV.Runtime;
using Support;

namespace App.Reporting
{
    /// <summary>
    /// A conquest crew gathering before the march, driven by the shared assembly session. In
    /// Approach each member walks to its slot on a ring around the leader and greets; in Chat it
    /// idles in its scenario, chats now and then and may ask to hug the leader; in Rally it plays
    /// a rally scenario and line. The state ends when the session reaches Complete.
    /// </summary>
    internal sealed class ConquestGatherState : StateBase
    {
        private const float RingRadius = 2.4f;
        private const float ArrivalDistance = 1.2f;
        private const int RetaskIntervalMs = 2500;
        private const int SpeechIntervalMs = 5000;
        private const int HugRollIntervalMs = 3000;
        private const int HugCooldownMs = 6000;

        private readonly ConquestAssembleSession session;
        private readonly Config config;
        private readonly bool isLeader;
        private readonly int slotIndex;
        private readonly string idleScenario;
        private readonly Random random;
        private ConquestAssemblePhase shownPhase;
        private bool inPlace;
        private bool scenarioStarted;
        private int nextRetaskTime;
        private int nextSpeechTime;
        private int nextHugRollTime;

        public ConquestGatherState(Ped ped, ConquestAssembleSession session, Config config, bool isLeader, int slotIndex, string idleScenario, Random random) : base(ped, 0)
        {
            this.session = session;
            this.config = config;
            this.isLeader = isLeader;
            this.slotIndex = slotIndex;
            this.idleScenario = idleScenario;
            this.random = random ?? new Random();
        }

        public override string DisplayName => isLeader ? "Gather (leader)" : "Gather";

        public override Color DebugColor => Color.Goldenrod;

        public override bool IsBlocking => false;

        public override void OnEnter()
        {
            if (session == null || Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            shownPhase = session.Phase;
            nextSpeechTime = Game.GameTime + random.Next(1000, SpeechIntervalMs);
            nextHugRollTime = Game.GameTime + random.Next(1000, HugRollIntervalMs);
            // A leader stands where it is; its slot is the centre of the ring.
            inPlace = isLeader;
            if (!isLeader)
            {
                MoveToSlot();
            }
        }

        public override void Process()
        {
            if (session == null || Ped == null || !Ped.Exists() || Ped.IsDead || session.Phase == ConquestAssemblePhase.Complete)
            {
                IsDone = true;
                return;
            }

            Ped leader = session.Leader;
            if (!isLeader && (leader == null || !leader.Exists() || leader.IsDead))
            {
                IsDone = true;
                return;
            }

            // A phase change restarts the pose, so each phase starts its own scenario.
            if (session.Phase != shownPhase)
            {
                shownPhase = session.Phase;
                scenarioStarted = false;
                if (session.Phase == ConquestAssemblePhase.Rally)
                {
                    Ped.Task.ClearAll();
                    Say(isLeader ? config?.ConquestLeaderRallySpeeches : config?.ConquestRallySpeeches);
                }
            }

            if (!inPlace)
            {
                UpdateApproach();
                return;
            }

            switch (session.Phase)
            {
                case ConquestAssemblePhase.Approach:
                    StartScenario(idleScenario);
                    Status = "Waiting";
                    break;
                case ConquestAssemblePhase.Chat:
                    StartScenario(idleScenario);
                    if (Game.GameTime >= nextSpeechTime)
                    {
                        nextSpeechTime = Game.GameTime + SpeechIntervalMs + random.Next(0, 2500);
                        // About one in three chances, so the crew does not talk over itself.
                        if (random.Next(100) < 35)
                        {
                            Say(config?.ConquestChatSpeeches);
                        }
                    }

                    TryProposeHug();
                    Status = "Chatting";
                    break;
                case ConquestAssemblePhase.Rally:
                    StartScenario(PickRallyScenario());
                    Status = "Rallying";
                    break;
            }
        }

        public override bool CheckCompletion() => IsDone;

        public override void OnExit()
        {
            if (Ped != null && Ped.Exists() && scenarioStarted)
            {
                Ped.Task.ClearAll();
            }
        }

        /// <summary>
        /// The slot's point: followers are spread evenly on a ring around the leader, slot 1
        /// first.
        /// </summary>
        private Vector3 GetSlotPosition()
        {
            Ped leader = session.Leader;
            int followers = Math.Max(1, (session.Members?.Count ?? 1) - 1);
            double angle = (Math.Max(1, slotIndex) - 1) * (2 * Math.PI / followers);
            return leader.Position + new Vector3((float)Math.Cos(angle) * RingRadius, (float)Math.Sin(angle) * RingRadius, 0f);
        }

        private void MoveToSlot()
        {
            Vector3 slot = GetSlotPosition();
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, slot.X, slot.Y, slot.Z, 1f, -1, ArrivalDistance * 0.5f, false, 0f);
            nextRetaskTime = Game.GameTime + RetaskIntervalMs;
        }

        private void UpdateApproach()
        {
            Vector3 slot = GetSlotPosition();
            float distance = Ped.Position.DistanceTo(slot);
            if (distance <= ArrivalDistance)
            {
                inPlace = true;
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, session.Leader.Handle, 1000);
                Say(config?.ConquestGreetSpeeches);
                return;
            }

            // The walk is given again now and then, because the leader may have moved.
            if (Game.GameTime >= nextRetaskTime)
            {
                MoveToSlot();
            }

            Status = string.Format("Joining {0:F1} m", distance);
        }

        private void StartScenario(string scenario)
        {
            if (scenarioStarted || string.IsNullOrEmpty(scenario))
            {
                return;
            }

            scenarioStarted = true;
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, Ped.Handle, scenario, 0, true);
        }

        private string PickRallyScenario()
        {
            string[] scenarios = config?.ConquestRallyScenarios;
            if (scenarios == null || scenarios.Length == 0)
            {
                return idleScenario;
            }

            return scenarios[slotIndex % scenarios.Length];
        }

        /// <summary>
        /// In Chat a follower may ask to hug the leader. Only one request is open at a time, and
        /// requests are spaced by the session's last hug.
        /// </summary>
        private void TryProposeHug()
        {
            if (isLeader || Game.GameTime < nextHugRollTime)
            {
                return;
            }

            nextHugRollTime = Game.GameTime + HugRollIntervalMs;
            if (session.HugInProgress || session.PendingHugger != null || Game.GameTime - session.LastHugAt < HugCooldownMs)
            {
                return;
            }

            Ped leader = session.Leader;
            if (leader == null || !leader.Exists() || leader.IsDead || random.Next(100) >= 25)
            {
                return;
            }

            session.HuggerSlotIndex = slotIndex;
            session.PendingHugTarget = leader;
            session.PendingHugger = Ped;
        }

        private void Say(string[] lines)
        {
            if (lines == null || lines.Length == 0)
            {
                return;
            }

            PedSpeech.PlaySpeech(Ped, lines[random.Next(lines.Length)]);
        }
    }
}
