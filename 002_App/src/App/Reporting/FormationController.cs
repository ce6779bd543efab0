using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Support;

namespace App.Reporting
{
    /// <summary>
    /// Holds the officers of a recruiting step in their stance while the squad gathers: each
    /// officer with no running state turns to the nearest suspect and plays the step's stance
    /// animation (dictionary and clip from the step definition) until the formation stops.
    /// </summary>
    internal sealed class FormationController
    {
        private const int RefaceIntervalMs = 1500;

        private readonly Config config;
        private readonly string animDictionary;
        private readonly string animName;
        private readonly HashSet<int> posedHandles = new HashSet<int>();
        private readonly List<Ped> posedPeds = new List<Ped>();
        private int nextRefaceTime;
        private bool stopped;

        public FormationController(Config config, string animDictionary, string animName)
        {
            this.config = config;
            this.animDictionary = animDictionary;
            this.animName = animName;
        }

        /// <summary>
        /// Poses officers that are free, and drops from the formation any officer a state has
        /// taken over. Suspects are the peds the officers face.
        /// </summary>
        public void Update(List<Ped> officers, IEnumerable<Ped> suspects)
        {
            if (stopped || officers == null)
            {
                return;
            }

            List<Ped> targets = (suspects ?? Enumerable.Empty<Ped>()).Where(p => p != null && p.Exists() && !p.IsDead).ToList();
            if (targets.Count == 0)
            {
                return;
            }

            bool hasAnim = !string.IsNullOrEmpty(animDictionary) && !string.IsNullOrEmpty(animName);
            if (hasAnim)
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, animDictionary);
            }

            bool reface = Game.GameTime >= nextRefaceTime;
            if (reface)
            {
                nextRefaceTime = Game.GameTime + RefaceIntervalMs;
            }

            foreach (Ped officer in officers)
            {
                if (officer == null || !officer.Exists() || officer.IsDead || officer.IsInVehicle())
                {
                    continue;
                }

                // An officer a state has taken over leaves the formation and keeps that state's
                // tasks.
                PedStateMachine machine = PedStateRegistry.GetStateMachine(officer);
                if (machine != null && !machine.IsStateDone())
                {
                    Forget(officer);
                    continue;
                }

                Ped nearest = targets.OrderBy(p => p.Position.DistanceTo(officer.Position)).First();
                if (posedHandles.Add(officer.Handle))
                {
                    posedPeds.Add(officer);
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, officer.Handle, nearest.Handle, 1000);
                    if (hasAnim && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, animDictionary))
                    {
                        officer.Task.PlayAnimation(animDictionary, animName, 8f, -8f, -1, AnimationFlags.Loop | AnimationFlags.UpperBodyOnly | AnimationFlags.Secondary, 0f);
                    }

                    DebugUtils.Log(config, $"[Formation] [{officer.Handle}] holds facing [{nearest.Handle}]");
                }
                else if (reface)
                {
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, officer.Handle, nearest.Handle, 1000);
                }
            }
        }

        /// <summary>
        /// Ends the formation: posed officers stop the stance animation. Later updates do
        /// nothing.
        /// </summary>
        public void Stop()
        {
            if (stopped)
            {
                return;
            }

            stopped = true;
            foreach (Ped officer in posedPeds)
            {
                StopPose(officer);
            }

            posedPeds.Clear();
            posedHandles.Clear();
        }

        /// <summary>
        /// Stops the formation and releases the stance animation, when the step is disposed.
        /// </summary>
        public void Shutdown()
        {
            Stop();
            if (!string.IsNullOrEmpty(animDictionary))
            {
                Function.Call(Hash.REMOVE_ANIM_DICT, animDictionary);
            }
        }

        private void Forget(Ped officer)
        {
            if (posedHandles.Remove(officer.Handle))
            {
                posedPeds.RemoveAll(p => p.Handle == officer.Handle);
            }
        }

        private void StopPose(Ped officer)
        {
            if (officer == null || !officer.Exists() || string.IsNullOrEmpty(animDictionary) || string.IsNullOrEmpty(animName))
            {
                return;
            }

            // Only an officer still playing the stance is stopped, so a task given since is kept.
            if (Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, officer.Handle, animDictionary, animName, 3))
            {
                Function.Call(Hash.STOP_ANIM_TASK, officer.Handle, animDictionary, animName, -4f);
            }
        }
    }
}
