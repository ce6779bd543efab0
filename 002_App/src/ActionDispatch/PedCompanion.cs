/*
 * Pins one ped in front of another and keeps their paired animations in step through hold, engage
 * and restore stages, then undoes the setup on release. AttachCompanion stores the ped in hostage
 * and records, before any change, whether it was dead and the result of a native query;
 * ReleaseCompanion later uses both to choose how to let it go. FollowLeader and CatchUpWithPed
 * re-place the ped and restart its animation at the leader's current time when it has stopped.
 * EngageTarget and ApproachAndWait unfreeze it and hold it closer, and RestoreCompanion freezes it
 * again. AttachCompanion must run first, because the other public methods return early while
 * hostage is null and PositionPed relies on its callers having checked it.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using Localization;

namespace ActionDispatch
{
    /// <summary>
    /// Handles hostage logic.
    /// </summary>
    internal sealed class PedCompanion
    {
        private const int AnimKeepTask = 1;
        private const int AnimStopOnLastFrame = 2;
        private const int HipIKFlag = 49;
        /// <summary>
        /// CompanionHoldFlags and CompanionRestoreFlags share the value 131082, so the hold and
        /// restore animations play with the same flags.
        /// </summary>
        private const int CompanionHoldFlags = 131082;
        private const int CompanionEngageFlags = 131081;
        private const int CompanionRestoreFlags = 131082;
        /// <summary>
        /// Used only to pass to DebugUtils.Log.
        /// </summary>
        private readonly Config config;

        /// <summary>
        /// The attached ped; null means none. Only ReleaseCompanion sets it back to null.
        /// </summary>
        private Ped hostage;
        /// <summary>
        /// Captured at attach time. It decides whether PedSetup resurrects the ped and which branch
        /// ReleaseCompanion takes.
        /// </summary>
        private bool wasDead;
        /// <summary>
        /// Captured at attach time from a native query. It selects the second release branch, which
        /// applies only when wasDead is false.
        /// </summary>
        private bool wasSurrendering;

        public PedCompanion(Config config) => this.config = config;

        public Ped Companion => hostage;

        public bool HasCompanion => hostage != null;

        public void AttachCompanion(Ped taker, Ped taken)
        {
            // If either ped is missing, nothing changes and any earlier hostage stays attached.
            if (taker == null || !taker.Exists() || taken == null || !taken.Exists())
                return;

            hostage = taken;
            // Read before PedSetup runs, because PedSetup resurrects a dead ped and IsDead would
            // then read false.
            wasDead = taken.IsDead;
            wasSurrendering = Function.Call<bool>(unchecked((Hash)(-2398495413164845504L)), taken.Handle);

            // PedSetup clears the ped's tasks immediately, so it has to run before the animations
            // start. PositionPed needs hostage, which was assigned above.
            PedSetup(taken);
            DisableCollision(taker, taken);
            PositionPed(taker, 0.9f);

            // The ped is frozen after being placed. Later calls move it by setting Position
            // directly.
            Function.Call(Hash.FREEZE_ENTITY_POSITION, taken.Handle, true);

            Function.Call(Hash.TASK_PLAY_ANIM, taker.Handle, StringTable.AnimDictionary(), StringTable.LeaderHoldAnim(), 8f, -8f, -1, AnimStopOnLastFrame, 0f, false, false, false);
            Function.Call(Hash.TASK_PLAY_ANIM, taken.Handle, StringTable.AnimDictionary(), StringTable.CompanionHoldAnim(), 8f, -8f, -1, CompanionHoldFlags, 0f, false, false, false);

            DebugUtils.Log(this.config, string.Format(StringTable.AttachLogFormat(), taken.Handle, wasDead, wasSurrendering));
        }

        private void PedSetup(Ped taken)
        {
            // A dead ped is made a persistent mission entity, resurrected at health 100 and made
            // invincible. ReleaseCompanion reverses this by setting health to 0.
            if (wasDead)
            {
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, taken.Handle, true, true);
                taken.IsPersistent = true;
                Function.Call(Hash.RESURRECT_PED, taken.Handle);
                taken.Health = 100;
                Function.Call(Hash.SET_ENTITY_INVINCIBLE, taken.Handle, true);
            }

            // This call is made again with false in ReleaseCompanion.
            Function.Call(unchecked((Hash)(-6950556924876694540L)), taken.Handle, true);
            taken.BlockPermanentEvents = true;
            Function.Call(Hash.SET_PED_KEEP_TASK, taken.Handle, true);
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, taken.Handle, false);
            // Clearing tasks lets the hold animation start without any earlier task running.
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, taken.Handle);
        }

        /// <summary>
        /// Each call moves the ped back to 0.9 units ahead of the holder. It restarts the hold
        /// animation only when that animation has stopped, so repeated calls leave a running
        /// animation alone.
        /// </summary>
        public void FollowLeader(Ped hostageHolder)
        {
            if (this.hostage == null || !this.hostage.Exists() || hostageHolder == null || !hostageHolder.Exists())
                return;

            PositionPed(hostageHolder, 0.9f);

            float leaderTime = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, hostageHolder.Handle, StringTable.AnimDictionary(), StringTable.LeaderHoldAnim());
            float companionTime = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, this.hostage.Handle, StringTable.AnimDictionary(), StringTable.CompanionHoldAnim());

            // Example: if the companion animation has stopped and the leader's is at 0.4, the
            // companion's is restarted and then set to 0.4 so both play in step.
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, this.hostage.Handle, StringTable.AnimDictionary(), StringTable.CompanionHoldAnim(), 3) || companionTime <= 0f)
            {
                Function.Call(Hash.TASK_PLAY_ANIM, this.hostage.Handle, StringTable.AnimDictionary(), StringTable.CompanionHoldAnim(), 8f, -8f, -1, CompanionHoldFlags, 0f, false, false, false);

                // A leader time of 0 means the leader's animation is not running or is at its
                // start, so the companion's animation simply plays from its beginning.
                if (leaderTime > 0f)
                    Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, this.hostage.Handle, StringTable.AnimDictionary(), StringTable.CompanionHoldAnim(), leaderTime);
            }
        }

        public void EngageTarget(Ped taker)
        {
            if (hostage == null || !hostage.Exists() || taker == null || !taker.Exists())
                return;

            // The ped is unfrozen for the engage stage. RestoreCompanion freezes it again.
            Function.Call(Hash.FREEZE_ENTITY_POSITION, hostage.Handle, false);
            // 0.5 units places the ped closer than the 0.9 used while holding.
            PositionPed(taker, 0.5f);

            Function.Call(Hash.TASK_PLAY_ANIM, hostage.Handle, StringTable.AnimDictionary(), StringTable.CompanionEngageAnim(), 8f, -8f, -1, CompanionEngageFlags, 0f, false, false, false);
            HoldPosition(taker);

            DebugUtils.Log(this.config, string.Format(StringTable.EngageLogFormat(), hostage.Handle));
        }

        /// <summary>
        /// Unlike EngageTarget, this does not change the frozen state. Both helpers it calls start
        /// their animation only when it is not already playing.
        /// </summary>
        public void ApproachAndWait(Ped taker)
        {
            if (taker == null || !taker.Exists() || hostage == null || !hostage.Exists())
                return;

            PositionPed(taker, 0.5f);
            HoldPosition(taker);
            EnsureApproachTask();
        }

        /// <summary>
        /// Target Z comes from the ground height only when it lies within 1 of the taker's Z minus
        /// 1; otherwise it is the taker's Z minus 1. Example: with the taker at Z 30, ground at
        /// 29.2 gives 29.2, while ground at 26 gives 29.
        /// </summary>
        private void PositionPed(Ped taker, float forwardOffset)
        {
            Vector3 forwardPos = taker.Position + (taker.ForwardVector * forwardOffset);
            float groundZ;
            bool foundGround = World.GetGroundHeight(forwardPos, out groundZ);

            float? finalZ = (foundGround && System.Math.Abs(groundZ - (taker.Position.Z - 1f)) < 1f)
                ? groundZ
                : taker.Position.Z - 1f;

            hostage.Position = new Vector3(forwardPos.X, forwardPos.Y, finalZ.Value);
            // Copying the heading keeps both peds facing the same way.
            hostage.Heading = taker.Heading;
        }

        /// <summary>
        /// The call is made in both directions so that neither entity collides with the other.
        /// </summary>
        private static void DisableCollision(Ped anchor, Ped ped)
        {
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, ped.Handle, anchor.Handle, false);
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, anchor.Handle, ped.Handle, false);
        }

        /// <summary>
        /// This checks only the hostage, so it can be called without a taker.
        /// </summary>
        public void EnsureApproachTask()
        {
            if (hostage == null || !hostage.Exists())
                return;

            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, hostage.Handle, StringTable.AnimDictionary(), StringTable.CompanionEngageAnim(), 3))
                Function.Call(Hash.TASK_PLAY_ANIM, hostage.Handle, StringTable.AnimDictionary(), StringTable.CompanionEngageAnim(), 8f, -8f, -1, CompanionEngageFlags, 0f, false, false, false);
        }

        /// <summary>
        /// This acts on the taker alone and does not need an attached ped.
        /// </summary>
        public void HoldPosition(Ped taker)
        {
            if (taker == null || !taker.Exists())
                return;

            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, taker.Handle, StringTable.AnimDictionary(), StringTable.LeaderAimAnim(), 3))
                Function.Call(Hash.TASK_PLAY_ANIM, taker.Handle, StringTable.AnimDictionary(), StringTable.LeaderAimAnim(), 8f, -8f, -1, HipIKFlag, 0f, false, false, false);
        }

        public void RestoreCompanion(Ped taker)
        {
            if (taker == null || !taker.Exists())
                return;

            // The leader's restore animation plays even when no ped is attached.
            Function.Call(Hash.TASK_PLAY_ANIM, taker.Handle, StringTable.AnimDictionary(), StringTable.LeaderRestoreAnim(), 8f, -8f, -1, 0, 0f, false, false, false);

            if (hostage != null && hostage.Exists())
            {
                Function.Call(Hash.FREEZE_ENTITY_POSITION, hostage.Handle, true);
                // 0.3 units, closer than both the hold offset and the engage offset.
                PositionPed(taker, 0.3f);
                Function.Call(Hash.TASK_PLAY_ANIM, hostage.Handle, StringTable.AnimDictionary(), StringTable.CompanionRestoreAnim(), 8f, -8f, -1, CompanionRestoreFlags, 0f, false, false, false);
            }

            // When no ped is attached, 0 is logged in place of a handle.
            DebugUtils.Log(this.config, string.Format(StringTable.RestoreLogFormat(), hostage?.Handle ?? 0));
        }

        /// <summary>
        /// Works like FollowLeader, but for the restore animations and the 0.3 offset.
        /// </summary>
        public void CatchUpWithPed(Ped taker)
        {
            if (hostage == null || !hostage.Exists() || taker == null || !taker.Exists())
                return;

            PositionPed(taker, 0.3f);

            float leaderTime = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, taker.Handle, StringTable.AnimDictionary(), StringTable.LeaderRestoreAnim());
            float companionTime = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, hostage.Handle, StringTable.AnimDictionary(), StringTable.CompanionRestoreAnim());

            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, hostage.Handle, StringTable.AnimDictionary(), StringTable.CompanionRestoreAnim(), 3) || companionTime <= 0f)
            {
                Function.Call(Hash.TASK_PLAY_ANIM, hostage.Handle, StringTable.AnimDictionary(), StringTable.CompanionRestoreAnim(), 8f, -8f, -1, CompanionRestoreFlags, 0f, false, false, false);

                if (leaderTime > 0f)
                    Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, hostage.Handle, StringTable.AnimDictionary(), StringTable.CompanionRestoreAnim(), leaderTime);
            }
        }

        /// <summary>
        /// Force stops the hostage state.
        /// </summary>
        public void ReleaseCompanion()
        {
            Ped targetPed = hostage;
            if (targetPed == null || !targetPed.Exists())
            {
                // A ped that no longer exists is dropped without any native calls.
                hostage = null;
                return;
            }

            Function.Call(Hash.FREEZE_ENTITY_POSITION, targetPed.Handle, false);
            // Both companion animations are stopped with a blend-out of -4.
            Function.Call(Hash.STOP_ANIM_TASK, targetPed.Handle, StringTable.AnimDictionary(), StringTable.CompanionEngageAnim(), -4.0f);
            Function.Call(Hash.STOP_ANIM_TASK, targetPed.Handle, StringTable.AnimDictionary(), StringTable.CompanionRestoreAnim(), -4.0f);
            // Invincibility is cleared even for peds that were never dead.
            Function.Call(Hash.SET_ENTITY_INVINCIBLE, targetPed.Handle, false);
            Function.Call(unchecked((Hash)(-6950556924876694540L)), targetPed.Handle, false);

            targetPed.BlockPermanentEvents = false;
            Function.Call(Hash.SET_PED_KEEP_TASK, targetPed.Handle, false);
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, targetPed.Handle, true);

            // The branch is chosen from state recorded at attach time, and the dead case takes
            // priority over the surrendering case.
            if (wasDead)
            {
                Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, targetPed.Handle);
                // Setting health to 0 returns a ped that was dead to death, and marking it no
                // longer needed lets the game clean it up.
                targetPed.Health = 0;
                targetPed.IsPersistent = false;
                targetPed.MarkAsNoLongerNeeded();
                DebugUtils.Log(this.config, string.Format(StringTable.ReleaseDeadLogFormat(), targetPed.Handle));
            }
            else if (wasSurrendering)
            {
                Function.Call(unchecked((Hash)(-3612965007495222162L)), targetPed.Handle, targetPed.Handle, -1, 0);
                DebugUtils.Log(this.config, string.Format(StringTable.ReleaseSurrenderLogFormat(), targetPed.Handle));
            }
            else
            {
                // The ped is ragdolled for 3000 to 5000 ms.
                Function.Call(Hash.SET_PED_TO_RAGDOLL, targetPed.Handle, 3000, 5000, 0, false, false, false);
                DebugUtils.Log(this.config, string.Format(StringTable.ReleaseFleeLogFormat(), targetPed.Handle));
            }
            // Cleared on every path, so HasCompanion becomes false.
            hostage = null;
        }
    }
}
