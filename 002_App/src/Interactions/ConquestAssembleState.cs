/*
 * Holds a ped facing the player while a leadership menu asks the player to accept or decline a
 * conquest proposal, and sends the outcome to at most one of three callbacks. OnEnter points the
 * ped at the player and sets the session's look override. The first Process call opens the menu
 * with the Accept, Decline and Timeout handlers. Later calls end the state through the timeout
 * callback if the menu stops pending, the ped dies or 12 s pass. OnExit clears the look override
 * and cancels the menu.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.UI;
using Localization;

namespace Interactions
{
    internal sealed class ConquestAssembleState : StateBase
    {
        private const int ProposalTimeoutMs = 12000;
        private readonly ConquestAssembleSession session;
        private readonly ConquestLeadershipMenuController menu;
        private readonly bool isLeader;
        private readonly Action onAccept;
        private readonly Action onCancel;
        private readonly Action onTimeout;
        /// <summary>
        /// The menu opens on the first Process call rather than in OnEnter, so an OnEnter failure
        /// never shows it.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Kept apart from IsDone because OnEnter can set IsDone without any callback; only Finish
        /// sets this flag, and it makes every later outcome a no-op.
        /// </summary>
        private bool _done;

        public override string DisplayName => StringTable.GetString12219();
        public override Color DebugColor => Color.DeepSkyBlue;

        public ConquestAssembleState(Ped ped, ConquestAssembleSession session, ConquestLeadershipMenuController menu, bool isLeader, Action onAccept, Action onCancel, Action onTimeout) : base(ped, ProposalTimeoutMs)
        {
            this.session = session;
            this.menu = menu;
            this.isLeader = isLeader;
            this.onAccept = onAccept;
            this.onCancel = onCancel;
            this.onTimeout = onTimeout;
        }

        public override void OnEnter()
        {
            Ped player = Game.Player.Character;
            if (!Ped.Exists() || Ped.IsDead || player == null || !player.Exists() || player.IsDead || menu == null)
            {
                IsDone = true;
                return;
            }

            if (session != null)
                session.ProposalLookOverride = player;
            Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, player.Handle, 1200);
            // The look lasts the whole proposal timeout.
            Function.Call(Hash.TASK_LOOK_AT_ENTITY, Ped.Handle, player.Handle, ProposalTimeoutMs, 2048, 3);
            Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, Ped.Handle, StringTable.AssembleSpeechName(), StringTable.AssembleSpeechParams());
            Status = StringTable.GetString12220();
        }

        public override void Process()
        {
            if (_done)
                return;
            if (!Ped.Exists() || Ped.IsDead)
            {
                Finish(onTimeout);
                return;
            }

            if (!_started)
            {
                _started = true;
                menu.Show(isLeader, Accept, Decline, Timeout);
                return;
            }

            // This is reached only when the menu stopped pending without calling a handler (a
            // handler would already have set _done), and it is treated as a timeout.
            if (!menu.IsPending)
            {
                Finish(onTimeout);
                return;
            }

            // The comparison is strict, so with StartTime 1000 the timeout fires on the first call
            // after 13000.
            if (Game.GameTime - StartTime > Duration)
                Finish(onTimeout);
        }

        public override void OnExit()
        {
            if (session != null)
                session.ProposalLookOverride = null;
            // Cancels the menu even after an answer, so no menu outlives the state.
            menu?.Cancel();
        }

        private void Finish(Action action)
        {
            if (_done)
                return;
            _done = true;
            IsDone = true;
            action?.Invoke();
        }

        private void Accept() => Finish(onAccept);

        private void Decline() => Finish(onCancel);

        private void Timeout() => Finish(onTimeout);
    }
}
