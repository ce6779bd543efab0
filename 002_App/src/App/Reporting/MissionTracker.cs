using System;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;

namespace App.Reporting
{
    /// <summary>
    /// Follows the game's story-mission flag. Each start and end is logged and raised as an
    /// event, and the time the running mission began is kept.
    /// </summary>
    internal sealed class MissionTracker
    {
        // GET_MISSION_FLAG: true while a story or side mission runs.
        private const ulong MissionFlagHash = 0xA33CDCCDA663159E;

        private readonly Config config;

        public MissionTracker(Config config)
        {
            this.config = config;
        }

        /// <summary>Raised with true when a mission starts and false when it ends.</summary>
        public event Action<bool> MissionChanged;

        /// <summary>True while a mission runs.</summary>
        public bool IsMissionActive { get; private set; }

        /// <summary>Game time the running mission began; 0 when none runs.</summary>
        public int MissionStartTime { get; private set; }

        /// <summary>Reads the flag once; called every tick.</summary>
        public void Update()
        {
            SetMissionActive(Function.Call<bool>((Hash)MissionFlagHash));
        }

        /// <summary>Records a new flag value; a change is logged and raised.</summary>
        internal void SetMissionActive(bool active)
        {
            if (active == IsMissionActive)
            {
                return;
            }

            IsMissionActive = active;
            MissionStartTime = active ? Game.GameTime : 0;
            DebugUtils.Log(config, active ? "[MissionTracker] mission started" : "[MissionTracker] mission ended");
            MissionChanged?.Invoke(active);
        }
    }
}
