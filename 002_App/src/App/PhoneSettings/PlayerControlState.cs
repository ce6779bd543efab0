/*
 * Wraps three native effects on the player: clearing the wanted level, toggling whether police
 * ignore the player using a cached last value, and blocking attack, aim and melee inputs for one
 * frame.
 */
using GTA;
using GTA.Native;

namespace App.PhoneSettings
{
    internal sealed class PlayerControlState
    {
        private bool _previousState;

        public static void ClearWantedLevel()
        {
            Game.Player.Wanted.SetWantedLevel(0, false);
            Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
            Function.Call(Hash.CLEAR_PLAYER_WANTED_LEVEL, Game.Player.Handle);
        }

        /// <summary>
        /// Sends SET_POLICE_IGNORE_PLAYER only when the requested value differs from the cache. The
        /// cache starts false, so an initial SetPlayerState(false) sends nothing.
        /// </summary>
        public void SetPlayerState(bool enabled)
        {
            if (_previousState == enabled)
            {
                return;
            }

            _previousState = enabled;
            Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, enabled);
        }

        /// <summary>
        /// Resets only the cache, not the game. A following SetPlayerState(true) is sent again, but
        /// SetPlayerState(false) is skipped even if police still ignore the player.
        /// </summary>
        public void ResetState()
        {
            _previousState = false;
        }

        /// <summary>
        /// Takes effect for the current frame only, so it must run on every frame the inputs should
        /// stay blocked.
        /// </summary>
        public static void DisableFrameControls()
        {
            Game.DisableControlThisFrame(GTA.Control.Attack);
            Game.DisableControlThisFrame(GTA.Control.Attack2);
            Game.DisableControlThisFrame(GTA.Control.Aim);
            Game.DisableControlThisFrame(GTA.Control.MeleeAttack1);
            Game.DisableControlThisFrame(GTA.Control.MeleeAttack2);
            Game.DisableControlThisFrame(GTA.Control.MeleeAttackLight);
            Game.DisableControlThisFrame(GTA.Control.MeleeAttackHeavy);
        }
    }
}
