/*
 * Drives the combat side of a gang interaction and the care of its allies. A shot fired close to a
 * leader raises the wanted level and switches the interaction to the Combat phase, pairing each
 * collected ped with the nearest ped on the other side. Ending an interaction either releases it
 * normally or, when it is not valid, hands a living leader B to the law side as a pursuit. Ally
 * lists on both sides are kept in step with the world by pruning missing peds, recording the dead,
 * sending strays and exited actors home, and promoting an ally when a leader dies. Text helpers
 * build localized SMS bodies, spot names and product names from configuration and the economy
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using NAudio.Wave;
using iFruitAddon2;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;

using InteractV.Models;

using InteractV.Runtime.Economy;
using StringTable = Localization.StringTable;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Builds the SMS text for a gang limit. The first entry of Lines, or a locale-dependent
        /// fallback, is the info inserted into every template. With Retries of 0 or 1 the limit's
        /// own Suffix template is filled by replacing four placeholder entries. From the second
        /// retry on, a canned variant is chosen instead, split first by SMS language, then by
        /// whether Name matches a fixed entry, then by IsLocked.
        /// </summary>
        private string BuildMessage(GangLimit limit)
        {
            // An empty Lines list falls back to GetFallbackText, so info is never read from a
            // missing index.
            string info = limit.Lines.Count > 0 ? limit.Lines[0] : GetFallbackText();

            // Example: Retries 1 takes the template path and Retries 2 goes on to the variant
            // sets. A null Body, Caption or Note is each replaced by a default, and Caption
            // defaults to info itself.
            if (limit.Retries <= 1)
            {
                return limit.Suffix.Replace(StringTable.TextSlot1152(), limit.Body ?? StringTable.TextSlot1151()).Replace(StringTable.TextSlot1153(), info).Replace(StringTable.TextSlot1154(), limit.Caption ?? info).Replace(StringTable.TextSlot1155(), limit.Note ?? GetDefaultSmsSender());
            }

            // The normalized language is compared with one fixed locale entry; any other value,
            // including a null config, uses the sets after this block.
            if (InteractV.Helpers.LocalizationUtils.Normalize(config?.EffectiveFactionSmsLanguage) == StringTable.TextSlot1158())
            {
                // The name match is tested before the lock state, so a matching name wins even
                // when the limit is locked.
                if (string.Equals(limit.Name, StringTable.TextSlot1157(), StringComparison.OrdinalIgnoreCase))
                {
                    return PickVariant(StringTable.TextSlot1163(), new[]
                    {
                        StringTable.TextSlot1164() + info + StringTable.TextSlot1165(),
                        StringTable.TextSlot1166() + info + StringTable.TextSlot1167(),
                        StringTable.TextSlot1168() + info + StringTable.TextSlot1169()
                    });
                }

                // Unlocked limits get a set without Body; only the locked set below inserts Body,
                // with its own default when it is null.
                if (!limit.IsLocked)
                {
                    return PickVariant(StringTable.TextSlot1170(), new[]
                    {
                        StringTable.TextSlot1171() + info + StringTable.TextSlot1172(),
                        StringTable.TextSlot1173() + info + StringTable.TextSlot1174(),
                        StringTable.TextSlot1175() + info + StringTable.TextSlot1176()
                    });
                }

                return PickVariant(StringTable.TextSlot1177(), new[]
                {
                    StringTable.TextSlot1178() + info + StringTable.TextSlot1179() + (limit.Body ?? StringTable.TextSlot1180()) + StringTable.TextSlot1181(),
                    StringTable.TextSlot1182() + info + StringTable.TextSlot1183() + (limit.Body ?? StringTable.TextSlot1184()) + StringTable.TextSlot816(),
                    StringTable.TextSlot1185() + info + StringTable.TextSlot1186()
                });
            }

            // Same three-way split as above for every other language, with a different key passed
            // for each set.
            if (string.Equals(limit.Name, StringTable.TextSlot1157(), StringComparison.OrdinalIgnoreCase))
            {
                return PickVariant(StringTable.TextSlot1187(), new[]
                {
                    StringTable.TextSlot1188() + info + StringTable.TextSlot1189(),
                    StringTable.TextSlot1190() + info + StringTable.TextSlot1191(),
                    StringTable.TextSlot1192() + info + StringTable.TextSlot1193()
                });
            }

            if (!limit.IsLocked)
            {
                return PickVariant(StringTable.TextSlot1194(), new[]
                {
                    StringTable.TextSlot1195() + info + StringTable.TextSlot1196(),
                    StringTable.TextSlot1190() + info + StringTable.TextSlot1197(),
                    StringTable.TextSlot1198() + info + StringTable.TextSlot1199()
                });
            }

            return PickVariant(StringTable.TextSlot1200(), new[]
            {
                StringTable.TextSlot1201() + info + StringTable.TextSlot1179() + (limit.Body ?? StringTable.TextSlot1202()) + StringTable.TextSlot1203(),
                (limit.Body ?? StringTable.TextSlot1202()) + StringTable.TextSlot1204() + info + StringTable.TextSlot1205(),
                StringTable.TextSlot1206() + info + StringTable.TextSlot1207()
            });
        }

        /// <summary>
        /// Delegates to the dialogue queue with the script's shared random source; key and options
        /// pass through unchanged.
        /// </summary>
        private string PickVariant(string key, string[] options)
        {
            return Support.DialogueQueue.PickVariant(options, random, key);
        }

        /// <summary>
        /// Uses the same locale test as BuildMessage, so the fallback info matches the language of
        /// the variant set chosen there.
        /// </summary>
        private string GetFallbackText()
        {
            bool fromVesMarket = InteractV.Helpers.LocalizationUtils.Normalize(config?.EffectiveFactionSmsLanguage) == StringTable.TextSlot1158();
            return fromVesMarket ? StringTable.TextSlot1209() : StringTable.TextSlot1208();
        }

        /// <summary>
        /// Resolution order: the list for the normalized SMS locale, then the list under a fixed
        /// key in the same set, then the englishVariants argument. A null set, a missing key, a
        /// null list and an empty list are all treated alike and fall through. Example: a set
        /// holding only the fixed key's list returns that list for any other locale.
        /// </summary>
        private List<string> ResolveLocalizedList(Dictionary<string, List<string>> variantSet, List<string> englishVariants)
        {
            string locale = InteractV.Helpers.LocalizationUtils.Normalize(config?.EffectiveFactionSmsLanguage);
            if (variantSet != null
                && variantSet.TryGetValue(locale, out var localized)
                && localized != null
                && localized.Count > 0)
            {
                return localized;
            }

            if (variantSet != null
                && variantSet.TryGetValue(StringTable.TextSlot1210(), out var english)
                && english != null
                && english.Count > 0)
            {
                return english;
            }

            // Returned as is, so it is null or empty whenever the caller passed that.
            return englishVariants;
        }

        /// <summary>
        /// Thin static forwarder to the military patrols string joiner.
        /// </summary>
        private static string JoinStrings(string zoneCode, string selfZoneCode)
        {
            return App.MilitaryPatrols.StringJoiner.FormatLocalizedText(zoneCode, selfZoneCode);
        }

        /// <summary>
        /// Names a spot for display: the place description of the stored spot's center when it is
        /// non-blank, otherwise a zone name derived from the id.
        /// </summary>
        private static string DescribeSpot(string gangSpotId)
        {
            var spot = InteractV.Configuration.GangSpotStore.GetSpot(gangSpotId);
            if (spot != null)
            {
                var description = InteractV.Helpers.PlaceNameUtils.Describe(spot.GetCenter(), StringTable.TextSlot864());
                if (!string.IsNullOrWhiteSpace(description))
                {
                    return description;
                }
            }

            // The prefix is everything before the last underscore: "AB_CD_2" gives "AB_CD", and an
            // id with no underscore is used whole.
            string prefix = gangSpotId.Contains('_') ? gangSpotId.Substring(0, gangSpotId.LastIndexOf('_')) : gangSpotId;
            string knownZoneName = InteractV.Helpers.PlaceNameUtils.GetZoneNameFromCode(prefix);
            if (!string.IsNullOrWhiteSpace(knownZoneName))
            {
                return knownZoneName;
            }

            // Neither lookup gave a name, so the raw prefix is shown.
            return prefix;
        }

        /// <summary>
        /// Prefers the zone-qualified description of the stored spot and falls back to
        /// DescribeSpot, which may still end at the raw id prefix.
        /// </summary>
        private string DescribeSpotWithZone(string gangSpotId)
        {
            var spot = InteractV.Configuration.GangSpotStore.GetSpot(gangSpotId);
            if (spot != null)
            {
                var description = InteractV.Helpers.PlaceNameUtils.DescribeWithZone(spot.GetCenter(), StringTable.TextSlot864());
                if (!string.IsNullOrWhiteSpace(description))
                {
                    return description;
                }
            }

            return InteractVScript.DescribeSpot(gangSpotId);
        }

        /// <summary>
        /// Returns null when there is no economy service, no spot or a blank product; otherwise the
        /// product definition's Name, or the raw product id when the tuning has no definition for
        /// it.
        /// </summary>
        private string GetSpotProductName(string gangSpotId)
        {
            var spot = economyService?.GetSpot(gangSpotId);
            string product = spot?.Product;
            if (string.IsNullOrWhiteSpace(product))
            {
                return null;
            }

            var definition = economyService?.Tuning?.GetProduct(product);
            return definition == null ? product : definition.Name;
        }

        /// <summary>
        /// Sends Faction Mobile SMS.
        /// </summary>
        private void SendNotification(string playerName, string templateKey, string variableA)
        {
            // Forwards with a fixed string-table argument, the flag set to true and Normal
            // priority; playerName, templateKey and variableA pass through unchanged.
            Support.MessageSplitter.Say(config, playerName, StringTable.TextSlot1211(), templateKey, variableA,
                true,
                Support.DialogueQueue.MessagePriority.Normal);
        }

        // ========================
        // Interaction Phase Updates
        // ========================

        /// <summary>
        /// Check if player fires weapon near a peaceful/coordination gang — triggers escalation.
        /// </summary>
        private void HandleShotNearLeader(InteractV.Models.Interaction interaction)
        {
            // Being in Combat already stops repeat escalation: StartCombat sets that phase, so
            // every call after the first qualifying shot returns here.
            if (interaction == null || interaction.Phase == InteractV.Enums.Phase.Combat) return;

            // Scenario interactions are excluded from escalation entirely.
            if (IsScenarioInteraction(interaction)) return;

            var leader = interaction.LeaderA;
            if (leader == null || !leader.Exists()) return;

            var player = Game.Player.Character;
            if (player == null || !player.Exists() || !player.IsShooting) return;

            // Only escalate if player is within 35m of gang leader
            if (player.Position.DistanceTo(leader.Position) > 35f) return;

            InteractV.Helpers.DebugUtils.Log(config, StringTable.TextSlot1212() + interaction.InteractionName + StringTable.TextSlot1213());

            // Wanted level is applied before combat starts; ApplyWantedLevel may skip itself,
            // which does not stop the switch to combat.
            ApplyWantedLevel(interaction);
            StartCombat(interaction);
        }

        /// <summary>
        /// Set player wanted level to 3 stars.
        /// </summary>
        private void ApplyWantedLevel(InteractV.Models.Interaction interaction)
        {
            // The query decides from config and interaction whether any wanted level may be given
            // at all.
            if (!Support.PedQuery.CanApplyWantedLevel(config, interaction)) return;

            // Only set if player doesn't already have wanted >= 3
            if (Game.Player.Wanted.WantedLevel >= 3) return;

            // Raises the level to exactly 3 and applies it at once. Example: 1 star becomes 3,
            // while 4 stars stay 4 because of the check above, so this never lowers a level.
            Game.Player.Wanted.SetWantedLevel(3, false);
            Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
            InteractV.Helpers.DebugUtils.Log(config, StringTable.TextSlot1214() + interaction.InteractionName + StringTable.TextSlot1215() + string.Format(StringTable.TextSlot1216(), 3) + StringTable.TextSlot1217());
        }

        /// <summary>
        /// Transition interaction from peaceful to combat mode.
        /// </summary>
        private void StartCombat(InteractV.Models.Interaction interaction)
        {
            // Stop XML scenario if active
            if (interaction.UseXmlScenario && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning)
            {
                interaction.SceneExecutor.End();
            }

            // Set before targets are assigned. The interaction must be non-null here, which
            // HandleShotNearLeader checks before calling.
            interaction.Phase = InteractV.Enums.Phase.Combat;

            // Rebuild combat pairing with all living actors from both sides.
            var enemiesOfB = CollectCombatants(interaction.LeaderA, interaction.AlliesA);
            // Side A's leader and allies are the enemies of B, and side B's the enemies of A; each
            // list is then used once as attackers and once as defenders, so both sides get
            // targets.
            var enemiesOfA = CollectCombatants(interaction.LeaderB, interaction.AlliesB);

            SetCombatTargets(enemiesOfB, enemiesOfA);
            SetCombatTargets(enemiesOfA, enemiesOfB);
        }

        private static List<Ped> CollectCombatants(Ped leader, List<Ally> allies)
        {
            return ActionDispatch.CombatantList.Collect(leader, allies);
        }

        /// <summary>
        /// Gives each attacker the nearest defender as its combat target. With no defenders nothing
        /// happens, and with no attackers the loop is empty. Several attackers may end up on the
        /// same defender.
        /// </summary>
        private static void SetCombatTargets(List<Ped> attackers, List<Ped> defenders)
        {
            if (defenders.Count == 0) return;

            foreach (var attacker in attackers)
            {
                // Permanent-event blocking is lifted so the ped can react during the fight.
                attacker.BlockPermanentEvents = false;
                // Defenders are sorted by distance from this attacker and the first is taken;
                // OrderBy is stable, so equal distances keep list order. Example: defenders at 10
                // m and 4 m give the one at 4 m.
                var nearestDefender = defenders.OrderBy(d => d.Position.DistanceTo(attacker.Position)).First();

                InteractV.Helpers.PedUtils.TaskCombatPed(null, attacker, nearestDefender, 16, null, StringTable.TextSlot1218());
            }
        }

        /// <summary>
        /// Hand the pursuit over to the law side: its living members attack the fleeing leader.
        /// </summary>
        private void SetupLawPursuit(InteractV.Models.Interaction interaction)
        {
            // The fleeing leader and the law-side peds are gathered before the interaction is
            // ended below, so they come from its state as it was before ending.
            var gangLeader = (interaction.LeaderB != null && interaction.LeaderB.Exists() && !interaction.LeaderB.IsDead)
                ? interaction.LeaderB
                : null;
            var alliedPeds = new List<Ped>();

            if (interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.IsAlive)
            {
                alliedPeds.Add(interaction.LeaderA);
            }

            foreach (var ally in interaction.AlliesA)
            {
                if (ally?.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive)
                {
                    alliedPeds.Add(ally.Ped);
                }
            }

            // The interaction is processed and ended on every path, even when there is no living
            // leader to chase.
            ProcessLeaderInteraction(interaction);
            EndInteraction(interaction, false, false);

            if (gangLeader == null) return;

            // The combat task takes a ped, so a leader who is in a vehicle is still chased through
            // his own handle, and the pursuit keeps targeting him after he drives off.
            int escapeTarget = gangLeader.Handle;

            foreach (var police in alliedPeds)
            {
                // Each ped is checked again because ending the interaction above may have affected
                // it.
                if (police == null || !police.Exists() || police.IsDead) continue;

                police.BlockPermanentEvents = false;
                Function.Call((Hash)0x9F8AA94D6D97DBF4, police.Handle, false);
                InteractV.Helpers.PedUtils.SetupLawPed(police);
                Function.Call((Hash)0x971D38760FBC02EF, police.Handle, true);
                Function.Call((Hash)0xF166E48407BAC484, police.Handle, escapeTarget, 0, 16);
                // Released to the game after tasking, so the game may clean the ped up once it is
                // out of use.
                police.MarkAsNoLongerNeeded();
            }

            // The leader is released the same way, without any task from this script.
            gangLeader.BlockPermanentEvents = false;
            Function.Call((Hash)0x9F8AA94D6D97DBF4, gangLeader.Handle, false);
            gangLeader.MarkAsNoLongerNeeded();
        }

        /// <summary>
        /// Single-argument overload: a valid interaction has its running XML scene stopped, its
        /// peds released through the query and the gang registry told the fight ended; an invalid
        /// one goes to FallbackToCombat instead.
        /// </summary>
        private void EndInteraction(InteractV.Models.Interaction interaction)
        {
            if (IsValidInteraction(interaction))
            {
                // End scenes
                if (interaction.UseXmlScenario && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning)
                {
                    interaction.SceneExecutor.End();
                }
                Support.PedQuery.ReleaseInteraction(config, interaction);
                gangRegistry.OnFightEnded(interaction);
                InteractV.Helpers.DebugUtils.Log(config, StringTable.TextSlot1219() + interaction.InteractionName + StringTable.TextSlot1220());
            }
            else
            {
                FallbackToCombat(interaction);
            }
        }

        /// <summary>
        /// No combat task is issued here: a pursuit with a living leader B is handed to
        /// SetupLawPursuit, and any other case is processed and ended through the three-argument
        /// overload, which SetupLawPursuit also calls itself.
        /// </summary>
        private void FallbackToCombat(InteractV.Models.Interaction interaction)
        {
            if (interaction.IsPursuit && interaction.LeaderB != null && interaction.LeaderB.Exists() && !interaction.LeaderB.IsDead)
            {
                SetupLawPursuit(interaction);
                return;
            }

            ProcessLeaderInteraction(interaction);
            EndInteraction(interaction, false, false);
        }

        /// <summary>
        /// Linear scan over every ped in the world, so the cost grows with the ped count. Zero and
        /// negative handles return null at once, matching the 0 used for a missing leader in
        /// PruneMissingAllies.
        /// </summary>
        private Ped FindPedByHandle(int handle)
        {
            if (handle <= 0) return null;

            foreach (var npc in World.GetAllPeds())
            {
                if (npc == null || !npc.Exists()) continue;
                if (npc.Handle == handle) return npc;
            }

            return null;
        }

        /// <summary>
        /// True only when config exists, side A's gang has a loadout and that loadout's GroupType
        /// equals a fixed entry, compared ignoring case; side B's gang is not consulted.
        /// </summary>
        private bool IsGangGroupType(InteractV.Models.Interaction interaction)
        {
            return interaction != null
                && config != null
                && config.GangLoadouts.TryGetValue(interaction.GangA, out var gangProfile)
                && gangProfile != null
                && string.Equals(gangProfile.GroupType, StringTable.TextSlot851(), StringComparison.OrdinalIgnoreCase);
        }

        private void PruneMissingAllies(InteractV.Models.Interaction interaction)
        {
            if (interaction == null)
            {
                return;
            }

            // A missing leader is represented by handle 0.
            int leaderAHandle = interaction.LeaderA != null && interaction.LeaderA.Exists() ? interaction.LeaderA.Handle : 0;
            int leaderBHandle = interaction.LeaderB != null && interaction.LeaderB.Exists() ? interaction.LeaderB.Handle : 0;

            // With both leaders gone nothing is pruned, not even null allies.
            if (leaderAHandle == 0 && leaderBHandle == 0)
            {
                return;
            }

            // Each side drops entries whose ped is null or missing, and entries that are that
            // side's own leader, so a leader never also counts as its own ally. The counts
            // returned let the log below run only when something was removed.
            int staleAlliesA = interaction.AlliesA.RemoveAll(ally =>
                ally?.Ped == null ||
                !ally.Ped.Exists() ||
                ally.Ped.Handle == leaderAHandle);
            int staleAlliesB = interaction.AlliesB.RemoveAll(ally =>
                ally?.Ped == null ||
                !ally.Ped.Exists() ||
                ally.Ped.Handle == leaderBHandle);

            if (staleAlliesA > 0 || staleAlliesB > 0)
            {
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot1221(), staleAlliesA, staleAlliesB));
            }
        }

        /// <summary>
        /// Drop dead allies, then dismiss allies that strayed too far from the interaction start.
        /// </summary>
        private void ProcessAllies(InteractV.Models.Interaction interaction)
        {
            // Dead allies are handled first, so they are recorded as dead and removed before the
            // distance pass, which skips dead peds anyway.
            ReleaseDeadAllies(interaction, interaction.AlliesA);
            ReleaseDeadAllies(interaction, interaction.AlliesB);
            RetreatDistantAllies(interaction, interaction.AlliesA);
            RetreatDistantAllies(interaction, interaction.AlliesB);
        }

        private void RetreatDistantAllies(InteractV.Models.Interaction interaction, List<Ally> allies)
        {
            // A zero StartPosition is treated as unset, and then no ally is dismissed.
            if (interaction == null || interaction.StartPosition == Vector3.Zero)
            {
                return;
            }

            // Iterates backwards so RemoveAt does not shift entries not yet visited.
            for (int i = allies.Count - 1; i >= 0; i--)
            {
                var ally = allies[i];
                // Missing, dead and player peds stay in the list here; other passes handle the
                // dead and missing ones.
                if (ally?.Ped == null || !ally.Ped.Exists() || ally.Ped.IsDead || ally.Ped.IsPlayer)
                {
                    continue;
                }

                float distance = ally.Ped.Position.DistanceTo(interaction.StartPosition);
                // The limit is inclusive: at 80.0 m an ally stays, at 80.1 m it is sent home.
                if (distance <= 80f)
                {
                    continue;
                }

                // Both the ally's own blip and any blip on the ped are removed.
                if (ally.Blip != null && ally.Blip.Exists()) ally.Blip.Delete();
                if (ally.Ped.AttachedBlip != null) ally.Ped.AttachedBlip.Delete();

                Support.PedQuery.ReturnToOrigin(
                    ally.Ped,
                    ally.OriginalPos,
                    ally.WasUsingScenario,
                    false,
                    config
                );

                // Recording the handle as exited keeps FindClosestToPlayer and DescribeActorState
                // treating the ped as gone after it leaves the list.
                interaction.ExitedActors.Add(ally.Ped.Handle);
                allies.RemoveAt(i);
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot1222(), ally.Ped.Handle, distance));
            }
        }

        /// <summary>
        /// Return a backed-down participant to the street and remove it from the active pair.
        /// </summary>
        private void ReleaseBackedDownActor(InteractV.Models.Interaction interaction, Ped ped, bool isLeaderA)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            // Add returns false for a handle already present, so each actor is released once; the
            // handle is stored before the player check, so a player is marked but never sent home.
            if (!interaction.ReleasedBackedDownActors.Add(ped.Handle))
            {
                return;
            }

            if (ped.IsPlayer)
            {
                return;
            }

            if (ped.AttachedBlip != null) ped.AttachedBlip.Delete();

            // Origin position and scenario come from the side chosen by isLeaderA; vehicle
            // searching is suppressed only for actors recorded as voluntary retreats.
            Support.PedQuery.ReturnToOrigin(
                ped,
                isLeaderA ? interaction.PosA : interaction.PosB,
                isLeaderA ? interaction.ScenA : interaction.ScenB,
                false,
                config,
                vehicle: null,
                rememberVehiclePreference: false,
                suppressVehicleSearch: interaction.VoluntaryRetreatActors.Contains(ped.Handle)
            );

            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot1223(), ped.Handle));
        }

        /// <summary>
        /// Remove actors that exited from active allies lists.
        /// </summary>
        private void ReleaseExitedAllies(InteractV.Models.Interaction interaction)
        {
            RemoveExitedAllies(interaction.AlliesA, interaction.ExitedActors);
            RemoveExitedAllies(interaction.AlliesB, interaction.ExitedActors);
        }

        /// <summary>
        /// Sends home every ally whose handle is in the exited set and drops it from the list.
        /// Entries with a null or missing ped are skipped here and stay for PruneMissingAllies.
        /// </summary>
        private void RemoveExitedAllies(List<Ally> allies, HashSet<int> exitedSet)
        {
            for (int i = allies.Count - 1; i >= 0; i--)
            {
                var ally = allies[i];
                if (ally?.Ped == null || !ally.Ped.Exists()) continue;
                if (!exitedSet.Contains(ally.Ped.Handle)) continue;

                if (ally.Blip != null && ally.Blip.Exists()) ally.Blip.Delete();
                if (ally.Ped.AttachedBlip != null) ally.Ped.AttachedBlip.Delete();

                Support.PedQuery.ReturnToOrigin(
                    ally.Ped,
                    ally.OriginalPos,
                    ally.WasUsingScenario,
                    false,
                    config
                );

                allies.RemoveAt(i);
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot1224(), ally.Ped.Handle));
            }
        }

        /// <summary>
        /// Remove dead allies from the pair after recording them.
        /// </summary>
        private void ReleaseDeadAllies(InteractV.Models.Interaction interaction, List<Ally> allies)
        {
            for (int i = allies.Count - 1; i >= 0; i--)
            {
                var ally = allies[i];
                if (ally?.Ped == null || !ally.Ped.Exists() || !ally.Ped.IsDead) continue;

                // Recorded before the blips are deleted and the ped is returned, while the entry
                // still holds it.
                interaction.RecordDeadActor(ally.Ped);

                if (ally.Blip != null && ally.Blip.Exists()) ally.Blip.Delete();
                if (ally.Ped.AttachedBlip != null) ally.Ped.AttachedBlip.Delete();

                Support.PedQuery.ReturnToOrigin(
                    ally.Ped,
                    ally.OriginalPos,
                    ally.WasUsingScenario,
                    false,
                    config
                );

                allies.RemoveAt(i);
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot1225(), ally.Ped.Handle));
            }
        }

        /// <summary>
        /// Remember the promoted ally's vehicle and seat as the leader's original ones.
        /// </summary>
        private static void StoreOriginalVehicle(InteractV.Models.Interaction interaction, Ally ally, bool isLeaderA)
        {
            // Without an existing vehicle, the leader's stored original vehicle and seat are left
            // as they were.
            if (ally?.Vehicle == null || !ally.Vehicle.Exists())
            {
                return;
            }

            if (isLeaderA)
            {
                interaction.LeaderAOriginalVehicle = ally.Vehicle;
                interaction.LeaderAOriginalSeat = ally.OriginalSeat;
            }
            else
            {
                interaction.LeaderBOriginalVehicle = ally.Vehicle;
                interaction.LeaderBOriginalSeat = ally.OriginalSeat;
            }
        }

        /// <summary>
        /// Reassign a new leader when the current one dies.
        /// </summary>
        private bool PromoteReplacementLeader(InteractV.Models.Interaction interaction, bool isLeaderA)
        {
            // Takes the first ally whose ped still exists and returns false when there is none,
            // leaving the current leader in place.
            if (interaction == null)
            {
                return false;
            }

            var allies = isLeaderA ? interaction.AlliesA : interaction.AlliesB;
            var oppositeAllies = isLeaderA ? interaction.AlliesB : interaction.AlliesA;

            var newLeader = allies.FirstOrDefault(a => a.Ped?.Exists() == true);
            if (newLeader == null) return false;

            var deadLeaderPed = isLeaderA ? interaction.LeaderA : interaction.LeaderB;
            // The old leader is sent back to its recorded origin only when it exists and is dead.
            if (deadLeaderPed != null && deadLeaderPed.Exists() && deadLeaderPed.IsDead)
            {
                var deadOriginalPos = isLeaderA ? interaction.PosA : interaction.PosB;
                bool deadScenario = isLeaderA ? interaction.ScenA : interaction.ScenB;
                Support.PedQuery.ReturnToOrigin(deadLeaderPed, deadOriginalPos, deadScenario, false, config);
            }

            // Blips are removed because the ped stops being an ally.
            if (newLeader.Blip != null && newLeader.Blip.Exists()) newLeader.Blip.Delete();
            if (newLeader.Ped.AttachedBlip != null) newLeader.Ped.AttachedBlip.Delete();

            if (isLeaderA)
                interaction.LeaderA = newLeader.Ped;
            else
                interaction.LeaderB = newLeader.Ped;

            StoreOriginalVehicle(interaction, newLeader, isLeaderA);
            // Removed from its own list and, by ped, from the other side's, so the new leader
            // appears in no ally list.
            allies.Remove(newLeader);

            oppositeAllies.RemoveAll(a => a.Ped == newLeader.Ped);

            string side = isLeaderA ? StringTable.TextSlot915() : StringTable.TextSlot916();
            // sceneFollowed is true when there is no running scene; otherwise it is the result of
            // TryReplaceActor. The promotion counts as done either way, and a failed scene swap is
            // only logged.
            bool sceneFollowed = interaction.SceneExecutor == null
                                 || !interaction.SceneExecutor.IsRunning
                                 || interaction.SceneExecutor.TryReplaceActor(side, newLeader.Ped);
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot1226(), side, newLeader.Ped.Handle, sceneFollowed));

            return true;
        }

        /// <summary>
        /// Null and missing peds get their own fixed texts; otherwise the alive or dead text gets
        /// an exited suffix and then an ally suffix where they apply, and the result is formatted
        /// with the handle.
        /// </summary>
        private string DescribeActorState(InteractV.Models.Interaction interaction, Ped ped, bool isAlly)
        {
            if (ped == null) return StringTable.TextSlot104();

            if (!ped.Exists()) return StringTable.TextSlot1227();

            string status = ped.IsDead ? StringTable.TextSlot1229() : StringTable.TextSlot1228();
            if (interaction != null && interaction.ExitedActors.Contains(ped.Handle))
            {
                status += StringTable.TextSlot1230();
            }
            if (isAlly)
            {
                status += StringTable.TextSlot1231();
            }

            return string.Format(StringTable.TextSlot1232(), ped.Handle, status);
        }

        /// <summary>
        /// Returns the living, non-exited participant nearest to the player, or null when none
        /// qualifies. Candidates are checked in the order leader A, leader B, side A allies, side B
        /// allies.
        /// </summary>
        private Ped FindClosestToPlayer(InteractV.Models.Interaction interaction)
        {
            if (interaction == null) return null;

            Ped survivor = null;
            float bestScore = float.MaxValue;
            var player = Game.Player.Character;

            void TrackNearestPed(Ped candidate)
            {
                if (candidate == null || !candidate.Exists()) return;
                if (!candidate.IsAlive) return;
                if (candidate == player) return;
                if (interaction.ExitedActors.Contains(candidate.Handle)) return;

                float score = player.Position.DistanceTo(candidate.Position);
                // The test is strict, so on equal distance the earlier candidate is kept. Example:
                // leader A at 12 m and a side B ally at 7 m gives the ally.
                if (score >= bestScore) return;

                bestScore = score;
                survivor = candidate;
            }

            TrackNearestPed(interaction.LeaderA);
            TrackNearestPed(interaction.LeaderB);

            foreach (var ally in interaction.AlliesA)
            {
                TrackNearestPed(ally?.Ped);
            }

            foreach (var ally in interaction.AlliesB)
            {
                TrackNearestPed(ally?.Ped);
            }

            return survivor;
        }
    }
}
