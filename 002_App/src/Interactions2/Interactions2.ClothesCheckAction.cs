/*
 * Plays a greeting line from a ped, optionally as a hands-up sequence with a raised weapon and a
 * follow-up line. Process runs as a small timed sequence: the first tick plays the chosen speech
 * and possibly raises the weapon, a wait follows, hands-up mode then plays a second line and waits
 * again, and the state then finishes. Hands-up mode totals 3900 ms with a weapon raised and 2800
 * ms without; plain mode ends after 1300 ms.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Configuration;
using InteractV.Runtime;
using Support;

using ts = Localization.StringTable;

namespace Interactions2
{
    internal class GreetingSpeechState : StateBase
    {
        public override string DisplayName
        {
            get { return this.useHandsUp ? ts.PooledText12687() : ts.PooledText12686(); }
        }

        public override Color DebugColor
        {
            get { return Color.Orange; }
        }

        /// <summary>
        /// Shared by all instances, so speech picks draw from one sequence.
        /// </summary>
        private static readonly Random Rng = new Random();

        private static readonly string[] HandsUpSpeeches = new string[]
        {
            ts.aSo(),
            ts.aMl()
        };

        private const int InitialDelayMs = 1300;
        private const int ArmedDelayMs = 2400;
        private const int FollowUpDelayMs = 1500;

        private readonly bool useHandsUp;
        private readonly string speechName;

        private bool canRaiseWeapon;

        private bool started;
        private bool followUpPlayed;
        private int nextTime;

        public GreetingSpeechState(Ped ped, bool useHandsUp) : base(ped, 0)
        {
            this.useHandsUp = useHandsUp;
            speechName = !useHandsUp ? ts.BFp() : Rng.NextDouble() < 0.25 ? ts.Cfh() : HandsUpSpeeches[Rng.Next(HandsUpSpeeches.Length)];
            canRaiseWeapon = useHandsUp;
        }

        public override void Process()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            int currentGameTime = Game.GameTime;

            if (!started)
            {
                started = true;
                PedSpeech.PlaySpeech(Ped, speechName, ts.kF());

                if (useHandsUp && canRaiseWeapon && this.RaiseWeapon())
                {
                    nextTime = currentGameTime + ArmedDelayMs;
                    return;
                }

                nextTime = currentGameTime + InitialDelayMs;
                return;
            }

            if (currentGameTime < nextTime)
            {
                return;
            }

            if (useHandsUp && !followUpPlayed)
            {
                followUpPlayed = true;
                PedSpeech.PlaySpeech(Ped, ts.Bkp(), ts.kF());
                nextTime = currentGameTime + FollowUpDelayMs;
                return;
            }

            IsDone = true;
        }

        /// <summary>
        /// Returns false, and disables further raising, for a missing weapon or a melee, unarmed or
        /// thrown weapon. Otherwise it clears tasks and leaves one round in the clip.
        /// </summary>
        private bool RaiseWeapon()
        {
            Weapon weapon = Ped.Weapons.Current;

            if (weapon == null || weapon.Group == WeaponGroup.Melee || weapon.Group == WeaponGroup.Unarmed || weapon.Group == WeaponGroup.Thrown)
            {
                canRaiseWeapon = false;
                return false;
            }

            Ped.Task.ClearAll();

            Function.Call(Hash.SET_AMMO_IN_CLIP, Ped.Handle, (uint)weapon.Hash, 1);
            Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, Ped.Handle, true);
            return true;
        }
    }
}
