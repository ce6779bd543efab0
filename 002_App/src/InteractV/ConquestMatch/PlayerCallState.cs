using System;
using GTA;

namespace InteractV.ConquestMatch
{
    /// <summary>
    /// Whether the player is in a lieutenant call: idle, calling out, or with the call suppressed
    /// because the player is fighting (replies then come as texts). Each change is logged.
    /// </summary>
    public sealed class PlayerCallState
    {
        private enum Phase { Idle, Outgoing, Suppressed }

        private readonly Action<string> log;
        private Phase phase;

        public PlayerCallState(Action<string> log)
        {
            this.log = log;
        }

        /// <summary>The call is not placed; replies go out as texts until the fight is over.</summary>
        public void Suppress()
        {
            Change(Phase.Suppressed, "call suppressed while the player is engaged");
        }

        /// <summary>An outgoing call is being placed.</summary>
        public void BeginOutgoing()
        {
            Change(Phase.Outgoing, "outgoing call started");
        }

        /// <summary>
        /// Per frame: a fight during an outgoing call suppresses it; with nothing pending and no
        /// fight, the state goes back to idle. A missing or dead player ends the call state.
        /// </summary>
        public void Update(Ped player, bool callPending, bool engaged)
        {
            if (player == null || !player.Exists() || player.IsDead)
            {
                Change(Phase.Idle, "player gone, call state cleared");
                return;
            }
            if (phase == Phase.Outgoing && engaged)
                Change(Phase.Suppressed, "player engaged during the call, call suppressed");
            else if (phase != Phase.Idle && !callPending && !engaged)
                Change(Phase.Idle, "call state cleared");
        }

        /// <summary>The call session ended.</summary>
        public void Release(Ped player)
        {
            Change(Phase.Idle, "call released");
        }

        private void Change(Phase next, string message)
        {
            if (phase == next)
                return;
            phase = next;
            log?.Invoke("PlayerCallState: " + message);
        }
    }
}
