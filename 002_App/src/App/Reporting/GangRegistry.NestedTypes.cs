/*
 * Nested types for GangRegistry: a plain record describing a conquest proposal, the per-call state
 * of a phone interaction, a pairing of a gang spot with its zone position, and an equality rule
 * that identifies peds by game handle.
 */
using System.Collections.Generic;
using GTA;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;

namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        public sealed class ConquestProposal
        {
            public string Tag;
            public Vector3 SpawnPosition;
            public string Title;
            public string Label;
            public string Notes;
            public int Count;
            /// <summary>
            /// Starts as GangId.None until a gang is assigned.
            /// </summary>
            public GangId Gang = GangId.None;
        }

        private sealed class PedHandleComparer : IEqualityComparer<Ped>
        {
            public bool Equals(Ped x, Ped y)
            {
                // Equal only when both peds are non-null, still exist and share a handle, so a
                // despawned ped never matches anything, not even itself.
                return x != null && y != null && x.Exists() && y.Exists() && x.Handle == y.Handle;
            }

            public int GetHashCode(Ped obj)
            {
                // Hashes by handle with 0 for null, so equal peds always hash alike.
                return obj?.Handle ?? 0;
            }
        }

        private sealed class PhoneCallState
        {
            public PhoneCallChoreography Choreography;
            public Ped Ped;
            public Interaction Interaction;
            public GangId Gang;
            public bool IsEnabled;
            public Vector3 Origin;
        }

        private sealed class SpotZoneBinding
        {
            public GangSpot Spot;
            public GangZonePosition ZonePosition;
        }
    }
}
