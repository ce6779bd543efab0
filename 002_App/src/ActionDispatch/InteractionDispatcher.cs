using System;
using System.IO;
using System.Xml;
using Animations;
using GTA;
using InteractV.Configuration;
using InteractV.Helpers;

namespace ActionDispatch
{
    /// <summary>
    /// Thins traffic while the player is inside a military zone. The reduction comes from the
    /// military zone traffic tuning (built-in file, then the user's override).
    /// </summary>
    internal sealed class InteractionDispatcher
    {
        private readonly bool enabled = true;
        private readonly float reductionPercent = 50f;

        public InteractionDispatcher(Config config)
        {
            string path = PathConfig.GetMilitaryZoneTrafficTuningPath();
            string[] overrides = File.Exists(path) ? new[] { path } : null;
            // Each merged document is applied over the values read so far, so the user's file
            // only changes the attributes it sets.
            foreach (var pair in ResourceLoader.GetMergedXmls("MilitaryZoneTraffic.xml", overrides, config))
            {
                XmlNode root = pair.Value.SelectSingleNode("MilitaryZoneTraffic");
                if (root == null) continue;
                enabled = XmlAttributeReader.ReadBool(root, "enabled", enabled);
                // The percent is kept within 0..100, so the scale never leaves 0..1.
                reductionPercent = Math.Max(0f, Math.Min(100f, XmlAttributeReader.ReadFloat(root, "reductionPercent", reductionPercent)));
            }
        }

        /// <summary>
        /// Multiplier for the traffic density of this frame: 1 outside military zones (or when
        /// disabled), otherwise 1 minus the reduction; 50 percent gives 0.5.
        /// </summary>
        public float GetTrafficScale()
        {
            if (!enabled || reductionPercent <= 0f)
            {
                return 1f;
            }

            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return 1f;
            }

            return PlaceNameUtils.IsMilitaryZone(player.Position) ? 1f - reductionPercent / 100f : 1f;
        }
    }
}
