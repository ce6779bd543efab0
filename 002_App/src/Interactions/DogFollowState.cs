/*
 * Makes a ped follow a leader through a native ped group formation and occasionally bark near the
 * leader. OnEnter builds a group around the leader and adds the ped as a member. Process deletes
 * the group and ends once the ped or the leader is gone or dead. A bark is a scenario attempted
 * every 6 to 10 s with a 25% chance when within 5 m, and a running bark is cleared after 2.5 to 4
 * s. SetLeader swaps the leader member of an existing group, and OnExit and ReleaseGroup delete
 * the group.
 */
using System;
using System.Drawing;
using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;

namespace Interactions
{
    internal sealed class DogFollowState : StateBase
    {
        private const int BarkIntervalMs = 6000;
        private const int BarkChancePercent = 25;
        private const Formation FollowFormation = (Formation)4;
        private readonly System.Random rng;
        private Ped leader;
        private PedGroup group;
        private int nextBarkAt;
        private int barkEndsAt;
        private bool barking;
        public override string DisplayName => StringTable.GetString12210();
        public override Color DebugColor => Color.SaddleBrown;

        public DogFollowState(Ped ped, Ped leader, System.Random rng) : base(ped, 0)
        {
            this.leader = leader;
            this.rng = rng ?? new System.Random();
        }

        public void SetLeader(Ped newLeader)
        {
            // A null or missing new leader is ignored and the old one is kept.
            if (newLeader == null || !newLeader.Exists()) return;
            // Remove old leader from group
            GroupFormationUtils.RemoveMember(this.group, this.leader);
            this.leader = newLeader;
            // Add new leader
            if (this.group != null && this.group.Exists())
                this.group.Add(this.leader, true);
        }

        public override void OnEnter()
        {
            if (!Ped.Exists() || Ped.IsDead || this.leader == null || !this.leader.Exists())
            {
                IsDone = true;
                return;
            }

            Ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, false);

            // The first bark attempt comes 2 to 6 s after entering.
            this.nextBarkAt = Game.GameTime + this.rng.Next(2000, 6000);

            // Create formation group following leader
            this.group = GroupFormationUtils.CreateGroup(this.leader, FollowFormation, 1.5f, 30f);
            GroupFormationUtils.TryAddMember(this.group, Ped, true);

            // Clears whatever task the ped had on entry.
            Ped.Task.ClearAll();
        }

        public override void Process()
        {
            if (!Ped.Exists() || Ped.IsDead || this.leader == null || !this.leader.Exists() || this.leader.IsDead)
            {
                GroupFormationUtils.SafeDelete(this.group);
                this.group = null;
                IsDone = true;
                return;
            }

            if (this.barking && Game.GameTime >= this.barkEndsAt)
            {
                // Ending the bark clears all tasks, not only the scenario.
                Ped.Task.ClearAll();
                this.barking = false;
            }

            if (!this.barking && Game.GameTime >= this.nextBarkAt)
            {
                // Advanced before TryBark, so a failed attempt still waits the full 6000 to 9999
                // ms.
                this.nextBarkAt = Game.GameTime + BarkIntervalMs + this.rng.Next(0, 4000);
                this.TryBark();
            }
        }

        public override bool CheckCompletion() => IsDone;

        public override void OnExit()
        {
            this.ReleaseGroup();
        }

        public void ReleaseGroup()
        {
            GroupFormationUtils.SafeDelete(this.group);
            this.group = null;
        }

        private void TryBark()
        {
            if (this.barking) return;
            if (Ped.Position.DistanceTo(this.leader.Position) > 5.0f) return;
            // Values 0 to 24 go ahead, a 25% chance.
            if (this.rng.Next(100) >= BarkChancePercent) return;

            this.FaceToward(this.leader.Position);
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, Ped.Handle, PedUtils.GetDogBarkScenario(Ped), 0, false);
            this.barking = true;
            this.barkEndsAt = Game.GameTime + this.rng.Next(2500, 4000);
        }

        private void FaceToward(Vector3 target)
        {
            // Sets the heading directly instead of giving a turn task.
            Ped.Heading = VectorMath.BearingBetween(Ped.Position, target);
        }
    }
}
