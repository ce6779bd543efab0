using System;
using App.Reporting;
using GTA;
using InteractV.Runtime;
using Localization;
using RadialMenuUI;
using Support;

namespace InteractV
{
    /// <summary>
    /// The callback contexts the radial menu builders create: each carries what one entry needs
    /// (the script, a ped, a key, a loadout) and offers the method handed to the entry.
    /// </summary>
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Runs the action RunOperation chose and forgets it, so one choice runs once.
        /// </summary>
        private void RunPendingMenuAction()
        {
            Action action = onMenuClosed;
            onMenuClosed = null;
            action?.Invoke();
        }

        /// <summary>
        /// The ped's headshot as a runtime icon, once the director has one ready; null until then.
        /// </summary>
        private RadialRuntimeTexture GetPedRuntimeIcon(Ped ped)
        {
            if (ambientDirector2 == null || ped == null || !ped.Exists() || !ambientDirector2.TryGetPedIcon(ped, out string icon))
            {
                return null;
            }
            return new RadialRuntimeTexture(icon, icon);
        }

        /// <summary>A nearby ped listed in the radial ped menu.</summary>
        private class PedEntryContext
        {
            public InteractVScript Owner;

            public Ped Target;

            internal RadialRuntimeTexture GetPrompt()
            {
                return Owner.GetPedRuntimeIcon(Target);
            }

            /// <summary>Takes over the chosen ped; a ped gone or dead meanwhile gets a ticker instead.</summary>
            internal void HandleSelection(RadialMenuResult result)
            {
                Owner.HandlePedTargeted(Target);
            }
        }

        /// <summary>A follower listed in the followers submenu: chosen the same way as a nearby ped.</summary>
        private sealed class PromptMenuContext : PedEntryContext
        {
        }

        /// <summary>The scene entry of an event-target submenu; Starter of its candidate entries.</summary>
        private sealed class PoolEntryContext
        {
            public InteractVScript Owner;

            public string SceneName;

            /// <summary>Starts the entry's scene; an entry built without a scene name does nothing.</summary>
            internal void StartScene(RadialMenuResult result)
            {
                Owner.StartScene(SceneName);
            }
        }

        /// <summary>A candidate ped of an event-target submenu.</summary>
        private sealed class PedVariantContext
        {
            public PoolEntryContext Starter;

            public Ped Target;

            internal RadialRuntimeTexture GetPrompt()
            {
                return Starter.Owner.GetPedRuntimeIcon(Target);
            }

            internal void HandleSelection(RadialMenuResult result)
            {
                Starter.Owner.HandlePedTargeted(Target);
            }
        }

        /// <summary>
        /// The three entries of an operations submenu. ActionKey names the lieutenant entry the
        /// submenu belongs to; the ped menu's submenu has none and uses what hovering prepared.
        /// </summary>
        private sealed class MenuActionHandler
        {
            public string ActionKey;

            public InteractVScript Owner;

            /// <summary>Runs the operation of the action key and lets the wheel close.</summary>
            internal void RunActionCallback(RadialMenuResult result)
            {
                if (ActionKey != null)
                {
                    Owner.RunOperation(ActionKey, result.VariantId);
                }
                Owner.RunPendingMenuAction();
            }

            /// <summary>Shows the next page of the operation's text; the wheel stays open.</summary>
            internal void ExecuteAction(RadialMenuResult result)
            {
                Owner.ShowPrompt(Owner.GetPromptText(Owner.GetEntryLabel(ActionKey ?? result.EntryId, result.VariantId)));
            }

            /// <summary>Drops the prepared operation and steps back out of the submenu.</summary>
            internal void CancelAction(RadialMenuResult result)
            {
                Owner.onMenuClosed = null;
                Owner.radialMenuManager?.GoBack();
            }
        }

        /// <summary>The operation RunOperation found for a key, and the loadout it runs.</summary>
        private sealed class ChoiceContext
        {
            public InteractVScript Owner;

            public string ActionName;

            public string Label;

            public GangLoadout Target;

            /// <summary>
            /// Calls the lieutenant for the loadout: the drive-by pickup (a ride-along crew) or the
            /// reinforcement, the two operations actionsByKey holds.
            /// </summary>
            internal void ApplyToggle()
            {
                LieutenantOperation operation = ActionName == StringTable.TextSlot346() ? LieutenantOperation.RideAlong : LieutenantOperation.Reinforce;
                Owner.RunOperation(operation, false, Target);
            }

            /// <summary>Shows the chosen operation's text as a ticker.</summary>
            internal void NotifyLabel()
            {
                GTA.UI.Notification.PostTicker(Owner.ResolveEntryText(ActionName, Label), false, true);
            }
        }

        /// <summary>A strategy assignment RunOperation found for a key.</summary>
        private sealed class SecondChoiceContext
        {
            public ChoiceContext Context;

            public GangAssignment Token;

            /// <summary>Calls the lieutenant for the assignment.</summary>
            internal void InvokeToken()
            {
                Context.Owner.phoneOperations?.TryStartPendingConquest(Token);
            }
        }

        /// <summary>A loadout RunOperation found in secondaryOperations.</summary>
        private sealed class PendingOperation
        {
            public SecondChoiceContext Outer;

            public GangLoadout Target;

            /// <summary>
            /// Calls the lieutenant with the operation BuildStrategyEntries made the loadout for:
            /// drive-by, assault, defensive assault or reinforcement.
            /// </summary>
            internal void ApplyPending()
            {
                ChoiceContext choice = Outer.Context;
                string key = choice.ActionName;
                if (key == StringTable.TextSlot308())
                {
                    choice.Owner.RunOperation(LieutenantOperation.DriveBy, false, Target);
                }
                else if (key == StringTable.TextSlot310())
                {
                    choice.Owner.RunOperation(LieutenantOperation.Assault, false, Target);
                }
                else if (key == StringTable.TextSlot316())
                {
                    choice.Owner.RunOperation(LieutenantOperation.Assault, true, Target);
                }
                else
                {
                    choice.Owner.RunOperation(LieutenantOperation.Reinforce, false, Target);
                }
            }
        }

        /// <summary>An entry made by CreateEntry; its id picks the operation when confirmed.</summary>
        private sealed class EntryContext
        {
            public InteractVScript Owner;

            public string Label;

            internal void OnMenuSelected(RadialMenuResult result)
            {
                Owner.RunOperation(Label, result.VariantId);
                Owner.RunPendingMenuAction();
            }
        }

        /// <summary>Finds a radial entry by id.</summary>
        private sealed class EntryFinder
        {
            public string EntryId;

            internal bool MatchesEntryId(RadialEntryDef entry)
            {
                return entry != null && string.Equals(entry.Id, EntryId, StringComparison.Ordinal);
            }
        }
    }
}
