/*
 * Police variant of the dive-tackle state: it stops the cop from reacting to permanent game events
 * while the tackle runs, then restores the earlier setting. Blocking happens before the base enter
 * logic, and restoring happens after the base exit logic.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using GTA.UI;
using InteractV;
using InteractV.Configuration;
using InteractV.Runtime;
using InteractV.Utilities;
using DiveTackle;
using Localization;

namespace Interactions3
{
    [StateAction("COP_DIVE_TACKLE")]
    [EditorInfo("Cop Dive Tackle", "Police")]
    sealed class CopDiveTackleAction : DiveTackleState
    {
        public override string DisplayName => StringTable.CXR();
        public override Color DebugColor => Color.OrangeRed;

        /// <summary>
        /// Set only when OnEnter changed the ped, so OnExit never restores a value it didn't save.
        /// </summary>
        bool _signalPermanentEventsChanged;
        bool _originalBlockPermanentEvents;

        public CopDiveTackleAction(Ped tackleCop, int interactSession, Ped interactor, Config config, int interval = 0, bool _retry = true) : base(tackleCop, interactSession, interactor, config, interval, _retry, false, StringTable.GetText0(), false)
        {

        }

        public override void OnEnter()
        {
            if (Ped != null && Ped.Exists())
            {
                // Kept so OnExit puts back the ped's own setting.
                _originalBlockPermanentEvents = Ped.BlockPermanentEvents;
                _signalPermanentEventsChanged = true;
                Ped.BlockPermanentEvents = true;

                // Applies the same block through the native call as well.
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            }

            base.OnEnter();
        }

        public override void OnExit()
        {
            base.OnExit();

            if (!_signalPermanentEventsChanged || Ped == null || !Ped.Exists())
                return;

            Ped.BlockPermanentEvents = _originalBlockPermanentEvents;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, _originalBlockPermanentEvents);
            // Cleared so a second exit doesn't restore again.
            _signalPermanentEventsChanged = false;
        }
    }
}
