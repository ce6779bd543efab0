/*
 * Runs one ped through a confrontation with a target: it walks up, settles within a short range
 * while facing the target, plays a threat animation, then strikes, and the target may be knocked
 * into a ragdoll and drop its weapon. Process is called once per tick and picks the current phase
 * from the flags threatStarted, inPosition and strikeStarted. Deadlines are kept as Game.GameTime
 * values. OnEnter requests both animation dictionaries and OnExit removes them and cleans up the
 * bystander helper. When playerInitiating is set, the approach and positioning phases are skipped.
 */
using System;
using System.Drawing;
using Animations;
using Support;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Configuration;
using InteractV.Runtime;
using Localization;

namespace Interactions2
{
    internal class BystanderReaction : StateBase
    {
        public override string DisplayName => StringTable.CachedText12561();
        public override Color DebugColor => Color.OrangeRed;

        private Ped target;
        private bool threatStarted = false;
        private bool strikeStarted = false;
        private bool approachIssued = false;
        private bool inPosition = false;
        /// <summary>
        /// strikeTime is the moment the strike fires, 350 ms after the threat starts; finishTime is
        /// when recovery checks begin; positionTime is when the ped reached range; nextSpeechTime
        /// throttles approach lines.
        /// </summary>
        private int strikeTime = 0; private int finishTime = 0; private int positionTime = 0; private int nextSpeechTime = 0;
        private int lastApproachTime = 0;
        private int startTime = 0;
        private const string MeleeAnimDict = "melee@small_wpn@streamed_core_fps";
        /// <summary>
        /// Seeding from a fresh Guid hash gives instances created close together different random
        /// sequences.
        /// </summary>
        private Random random = new Random(Guid.NewGuid().GetHashCode());
        private const int ApproachTimeoutMs = 10000;
        private string threatAnimDict = StringTable.ThreatAnimDict();
        private string chosenThreatAnim;
        private bool targetStaggered = false;
        private readonly BystanderReactionHelper bystanders = new BystanderReactionHelper();
        /// <summary>
        /// StartThreat picks one entry at random, and Strike gives the first one a higher stagger
        /// chance on level ground.
        /// </summary>
        private readonly string[] threatAnims = { StringTable.ThreatAnimA(), StringTable.ThreatAnimB(), StringTable.ThreatAnimC() };

        private InteractV.Configuration.Config config;
        private readonly bool playerInitiating;

        /// <summary>
        /// target is the ped being confronted; playerInitiating starts the state directly in the
        /// threat phase.
        /// </summary>
        public BystanderReaction(Ped ped, int duration, Ped target, InteractV.Configuration.Config config, bool playerInitiating = false)
            : base(ped, duration)
        {
            this.target = target;
            this.config = config;
            this.playerInitiating = playerInitiating;
        }

        public override void OnEnter()
        {
            Function.Call(Hash.REQUEST_ANIM_DICT, threatAnimDict);
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.CachedText12562());
            nextSpeechTime = Game.GameTime;
            startTime = Game.GameTime;
            // The strike is scheduled right away. If the threat dictionary is not loaded yet,
            // chosenThreatAnim stays null and Process starts the threat once loading finishes.
            if (playerInitiating)
            {
                threatStarted = true;
                strikeTime = (Game.GameTime + 350);
                if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, threatAnimDict)) StartThreat();
            }
        }

        public override void Process()
        {
            if (target == null || !target.Exists() || target.IsDead) { IsDone = true; return; }
            // A threat that is marked as started but has no animation yet is still waiting for its
            // dictionary; strikeTime is reset so the 350 ms count runs from the real start.
            if (threatStarted && chosenThreatAnim == null)
            {
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, threatAnimDict))
                {
                    if (Game.GameTime - startTime > ApproachTimeoutMs) { Status = StringTable.CachedText12563(); IsDone = true; }
                    return;
                }
                strikeTime = (Game.GameTime + 350);
                StartThreat();
            }
            // Only the approach phase and the wait for the threat dictionary can time out. Once
            // the threat has started, the state ends through the strike and recovery path instead.
            if (!threatStarted && (Game.GameTime - startTime > ApproachTimeoutMs))
            { Status = StringTable.CachedText12563(); IsDone = true; return; }

            // Range is measured on the horizontal plane only. Any height gap over 0.5 m tightens
            // every threshold, e.g. zDiff 0.7 means approaching to 0.6 m with a strike band of 0.3
            // to 0.7 m.
            var distance = new Vector2(Ped.Position.X - target.Position.X, Ped.Position.Y - target.Position.Y).Length();
            var zDiff    = Math.Abs(Ped.Position.Z - target.Position.Z);
            var isTarget_Variation = (zDiff > 0.5f);
            var heading_Variation  = GetHeadingToTarget();
            var distance_Variation    = isTarget_Variation ? 0.6f : 0.8f;
            var correctionThreshold   = isTarget_Variation ? 0.3f : 0.4f;
            var correctionMaxThreshold  = isTarget_Variation ? 0.7f : 0.8f;

            // The nav task is reissued at most every 400 ms so the ped keeps tracking a target
            // that moves.
            if (!threatStarted && !inPosition && distance > distance_Variation)
            {
                Status = isTarget_Variation
                    ? string.Format(StringTable.CachedText12424(), zDiff)
                    : StringTable.CachedText12423();
                // Speech lines are spaced by a random 1.5 to 3 s.
                if (Game.GameTime >= nextSpeechTime) { PedSpeech.SpeakBank(Ped, config, StringTable.ApproachSpeech()); nextSpeechTime = Game.GameTime + random.Next(1500, 3000); }
                if (!approachIssued || Game.GameTime - this.lastApproachTime > 400)
                {
                    // The ped moves at a walking blend ratio with no time limit, a stopping radius
                    // of 0.2 or 0.4 m, and ends on the target's heading.
                    Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, target.Position.X, target.Position.Y, target.Position.Z, 1.0f, -1, isTarget_Variation ? 0.2f : 0.4f, true, target.Heading);
                    approachIssued = true; lastApproachTime = Game.GameTime;
                }
                return;
            }
            else if (!threatStarted && distance <= distance_Variation && !inPosition)
            {
                Status = isTarget_Variation ? StringTable.CachedText12425() : StringTable.InPositionStatus();
                inPosition = true; positionTime = Game.GameTime;
                Ped.Task.ClearAll();
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, target.Handle, 800);
                return;
            }
            else if (inPosition && !threatStarted)
            {
                // The threat starts after 1000 ms, or 1500 ms with a height gap, even if the
                // position is not ideal; that timeout is checked before the height abort.
                var maxTOT = isTarget_Variation ? 1500 : 1000;
                if (Game.GameTime - positionTime > maxTOT) { threatStarted = true; strikeTime = (Game.GameTime + 350); StartThreat(); return; }
                // Early start example on level ground: heading off by 20°, distance 0.5 m (band
                // 0.4 to 0.8), zDiff 0.2, so the threat begins.
                if (heading_Variation < 30f && distance >= correctionThreshold && distance <= correctionMaxThreshold && zDiff < 1.2f) { threatStarted = true; strikeTime = (Game.GameTime + 350); StartThreat(); return; }

                Status = string.Format(StringTable.CachedText12426(), heading_Variation, distance, zDiff);

                if (zDiff > 1.2f) { Status = StringTable.HeightMismatchStatus(); IsDone = true; return; }
                // When too close, the ped steps 0.3 m straight away from the target horizontally;
                // when too far, it walks straight at the target; either way a 400 ms turn follows.
                if (distance < correctionThreshold) { var retreat = (Ped.Position - target.Position); retreat.Z = 0; retreat.Normalize(); var retreatPosition = Ped.Position + retreat * 0.3f; Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, Ped.Handle, retreatPosition.X, retreatPosition.Y, retreatPosition.Z, 0.5f, -1, Ped.Heading, 0.1f); }
                else if (distance > correctionMaxThreshold) { Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, Ped.Handle, target.Position.X, target.Position.Y, target.Position.Z, 0.5f, -1, Ped.Heading, isTarget_Variation ? 0.2f : 0.5f); }
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, target.Handle, 400);
                return;
            }
            else if (threatStarted && !strikeStarted && Game.GameTime >= strikeTime) { strikeStarted = true; Strike(); finishTime = targetStaggered ? Game.GameTime + 1300 : Game.GameTime + 4200; }

            // Reached only once the threat has started, because the approach and positioning
            // branches return first.
            bystanders.Update();

            // The state waits while the target is ragdolled, falling or getting up, for at most 5
            // s past finishTime. After that a non-player target turns to face the ped for 2 s.
            if (strikeStarted && Game.GameTime >= finishTime)
            {
                if (target.IsRagdoll || Function.Call<bool>(Hash.IS_PED_FALLING, target.Handle) || Function.Call<bool>(Hash.IS_PED_GETTING_UP, target.Handle))
                {
                    Status = StringTable.CachedText12427();
                    if (Game.GameTime > finishTime + 5000) { Status = StringTable.CachedText12428(); IsDone = true; }
                }
                else { if (!target.IsPlayer) { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, target.Handle, Ped.Handle, 2000); } IsDone = true; }
            }
        }

        private float GetHeadingToTarget() => VectorMath.HeadingDifference(Ped.Position, Ped.Heading, target.Position);

        /// <summary>
        /// The threat animation uses duration -1, so it holds until the ped's tasks are cleared.
        /// </summary>
        private void StartThreat()
        {
            Status = StringTable.CachedText12564();
            Ped.Task.ClearAll(); Ped.Task.LookAt(target); PedSpeech.SpeakBank(Ped, config, StringTable.CachedText12430());
            var anim = threatAnims[random.Next(threatAnims.Length)]; chosenThreatAnim = anim;
            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, threatAnimDict, anim, 8.0f, -8.0f, -1, 0, 0, false, false, false);
        }

        /// <summary>
        /// A coin flip picks which dictionary supplies the target's 4.5 s directional reaction. The
        /// stagger chance is 70%, 30% with a height gap over 0.5 m, and 90% for the first threat
        /// animation on level ground. On a stagger, an armed target drops its weapon and is
        /// registered, and after a 250 ms script pause it ragdolls for 800 or 1000 ms, pushed away
        /// from the ped.
        /// </summary>
        private void Strike()
        {
            Status = StringTable.StrikeStatus();
            var playerJabs = (random.Next(0, 2) == 0);
            var attackerDict = playerJabs ? StringTable.CachedText12562() : threatAnimDict;
            var directionAnim = GetReactionAnim(playerJabs);
            PedSpeech.SpeakBank(target, config, StringTable.CachedText12431());
            bystanders.TriggerReaction(target, Ped, 108, 25f);
            Function.Call(Hash.TASK_PLAY_ANIM, target.Handle, attackerDict, directionAnim, 8.0f, -8.0f, 4500, 0, 0, false, false, false);
            var isTarget_Variation = Math.Abs(Ped.Position.Z - target.Position.Z) > 0.5f;
            var chance_Variation = isTarget_Variation ? 30 : 70;
            if (chosenThreatAnim == StringTable.ThreatAnimA() && !isTarget_Variation) chance_Variation = 90;

            if (random.Next(0, 100) < chance_Variation)
            {
                targetStaggered = true;
                var instigatorWeapon = (WeaponHash)Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, target.Handle);
                if (instigatorWeapon != WeaponHash.Unarmed)
                {
                    Function.Call(Hash.SET_PED_DROPS_WEAPON, target.Handle);
                    WeaponDropRegistry.Register(target, instigatorWeapon);
                }
                var knockbackDirection = (target.Position - Ped.Position); knockbackDirection.Normalize();
                GTA.Script.Wait(250);
                var stagger = isTarget_Variation ? 800 : 1000;
                Function.Call(Hash.SET_PED_TO_RAGDOLL_WITH_FALL, target.Handle, stagger, stagger + 500, 0, knockbackDirection.X, knockbackDirection.Y, knockbackDirection.Z, 1.5f, 0f, 0f, 0f, 0f, 0f, 0f);
            }
        }

        /// <summary>
        /// The heading of the vector from the target to the ped, minus the target's heading, is
        /// normalized into 0 to 360 and split into 90° sectors. Example: vector heading 30 and
        /// target heading 300 give -270, then 90, so the second sector is chosen.
        /// </summary>
        private string GetReactionAnim(bool playerJabs)
        {
            var sprayVector = (Ped.Position - target.Position);
            float relativeHeading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, sprayVector.X, sprayVector.Y) - target.Heading;
            while (relativeHeading < 0f) relativeHeading += 360f;
            while (relativeHeading > 360f) relativeHeading -= 360f;

            if (playerJabs)
            {
                if (relativeHeading > 315 || relativeHeading <= 45)   return StringTable.CachedText12565();
                if (relativeHeading > 45  && relativeHeading <= 135)  return StringTable.CachedText12566();
                if (relativeHeading > 135 && relativeHeading <= 225)  return StringTable.CachedText12567();
                if (relativeHeading > 225 && relativeHeading <= 315)  return StringTable.CachedText12568();
                return StringTable.CachedText12565();
            }
            else
            {
                if (relativeHeading > 315 || relativeHeading <= 45)   return StringTable.ReactAnimFront();
                if (relativeHeading > 45  && relativeHeading <= 135)  return StringTable.ReactAnimLeft();
                if (relativeHeading > 135 && relativeHeading <= 225)  return StringTable.ReactAnimBack();
                if (relativeHeading > 225 && relativeHeading <= 315)  return StringTable.ReactAnimRight();
                return StringTable.ReactAnimFront();
            }
        }

        /// <summary>
        /// Runs however the state ends, so bystander reactions and both dictionaries are always
        /// released here.
        /// </summary>
        public override void OnExit()
        {
            bystanders.Cleanup();
            Function.Call(Hash.REMOVE_ANIM_DICT, threatAnimDict);
            Function.Call(Hash.REMOVE_ANIM_DICT, StringTable.CachedText12562());
            Ped.Task.ClearAll();
        }
    }
}
