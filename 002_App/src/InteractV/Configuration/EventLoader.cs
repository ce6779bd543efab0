/*
 * Builds the event catalog by turning every event element in a set of merged XML documents into an
 * EventDefinition and appending it to config.Events. Load collects matching files from the events
 * directory and passes them, with a fixed name list, to ResourceLoader.GetMergedXmls, which yields
 * documents keyed by source. For each event element, Load reads shared start and cancel condition
 * packs from the element's parent and hands them to ParseEventNode. ParseEventNode fills top-level
 * fields, then optional child sections, each with its own defaults. All attribute reads go through
 * the GetAttr overloads, and a final LogCatalog call writes one summary line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using App.PhoneSettings;
using GTA;
using InteractV.Helpers;
using InteractV.Models;
using Localization;

namespace InteractV.Configuration
{
    /// <summary>
    /// Holds no state of its own and writes into the Config passed in; config.Events is never
    /// cleared here, so a second Load appends each event again.
    /// </summary>
    public static class EventLoader
    {
        public static void Load(Config config)
        {
            string eventsDir = PathConfig.GetEventsDirectory();
            // A missing directory passes null in the file array rather than an empty array.
            string[] embeddedFiles = Directory.Exists(eventsDir) ? Directory.GetFiles(eventsDir, StringTable.HQ()) : null;
            IEnumerable<KeyValuePair<string, XmlDocument>> xmlDocs = ResourceLoader.GetMergedXmls(
                new[] { StringTable.bnw() }, new[] { embeddedFiles }, config);

            foreach (var doc in xmlDocs)
            {
                string sourcePath = doc.Key;
                // The try wraps a single document, so a bad file stops only its own remaining
                // events; events already added from it stay, and later files still load.
                try
                {
                    XmlDocument xmlDoc = doc.Value;
                    XmlNodeList eventNodes = xmlDoc.SelectNodes(StringTable.bnX());
                    if (eventNodes == null) continue;
                    foreach (XmlNode node in eventNodes)
                    {
                        if (node.NodeType != XmlNodeType.Element) continue;
                        XmlNode parent = node.ParentNode;
                        string eventName = GetAttr(node, StringTable.agG(), StringTable.aiN());
                        // The parent's flag attribute, false when absent, goes to the experimental
                        // check, so one setting on the parent covers every sibling event.
                        if (ConfigPersistence.ShouldSkipExperimentalEntry(config, node, GetAttr(parent, StringTable.aIi(), false), StringTable.bnx(), eventName))
                            continue;
                        // Packs are read from the parent, so every sibling event under it gets the
                        // same start and cancel conditions; ParseEventNode clones them per event.
                        List<ConditionDef> pack = ParseConditionPack(parent?.SelectSingleNode(StringTable.aJa()));
                        List<ConditionDef> cancelPack = ParseConditionPack(parent?.SelectSingleNode(StringTable.aJC()));
                        EventDefinition evt = ParseEventNode(config, node, pack, cancelPack);
                        if (evt != null) config.Events.Add(evt);
                    }
                }
                catch (Exception ex)
                {
                    // The message names the document key, so a failure points at its file.
                    GTA.UI.Notification.PostTicker(StringTable.bnY() + sourcePath + StringTable.ny() + ex.Message, true, true);
                }
            }

            LogCatalog(config);   // single summary section
        }

        /// <summary>One discoverability section for the event catalog.</summary>
        private static void LogCatalog(Config config)
        {
            if (config == null || config.Events == null || config.Events.Count == 0) return;
            // Each entry joins name, arrival mode (a default text when null), operation (the name
            // when blank) and Max; null entries are skipped.
            IEnumerable<string> names = config.Events.Where(eventDef => eventDef != null)
                .Select(eventDef => eventDef.Name + StringTable.Cxn() + (eventDef.ArrivalMode ?? StringTable.agd())
                    + StringTable.CxO() + (string.IsNullOrWhiteSpace(eventDef.Operation) ? eventDef.Name : eventDef.Operation)
                    + string.Format(StringTable.Cxo(), eventDef.Max));
            DebugUtils.Log(config, string.Format(StringTable.bny(), config.Events.Count) + string.Join(StringTable.TextSlot51(), names));
        }

        /// <summary>
        /// Never returns null. Shared start conditions are cloned ahead of the event's own, and
        /// cancel conditions follow the same pack-then-local order. Each optional child section
        /// changes its group of fields only when the section exists. Otherwise those fields keep
        /// EventDefinition's own values.
        /// </summary>
        private static EventDefinition ParseEventNode(Config config, XmlNode node, List<ConditionDef> startPack, List<ConditionDef> cancelPack)
        {
            // Operation falls back to the name. Chance is clamped to 0..100, so "150" gives 100
            // and "-5" gives 0. ManualTargetRadius is at least 1, so "0.2" gives 1. Values such as
            // -1 and int.MinValue are what absent attributes produce.
            EventDefinition eventDefinition = new EventDefinition
            {
                Name = GetAttr(node, StringTable.agG(), StringTable.aiN()),
                Description = GetAttr(node, StringTable.ain(), StringTable.IQ()),
                DescriptionFr = GetAttr(node, StringTable.aiO(), StringTable.IQ()),
                Operation = GetAttr(node, StringTable.ahm(), GetAttr(node, StringTable.agG(), StringTable.aiN())),
                TriggerMode = GetAttr(node, StringTable.bLt(), StringTable.agD()),
                Cooldown = GetAttr(node, StringTable.aiP(), 60000),
                Max = GetAttr(node, StringTable.OJ(), 1),
                ScanIntervalMs = GetAttr(node, StringTable.bnZ(), 15000),
                Chance = Math.Max(0, Math.Min(100, GetAttr(node, StringTable.aGu(), 100))),
                HourStart = GetAttr(node, StringTable.aIG(), -1),
                HourEnd = GetAttr(node, StringTable.aIg(), -1),
                PlayerMaxDistFoot = GetAttr(node, StringTable.bnz(), -1f),
                PlayerMaxDistVehicle = GetAttr(node, StringTable.bOA(), -1f),
                MinPlayerSpawnDistance = GetAttr(node, StringTable.bOa(), -1f),
                ManualTargetRadius = Math.Max(1f, GetAttr(node, StringTable.bOB(), 50f)),
                Offensive = GetAttr(node, StringTable.TextSlot238(), false),
                MaxRivalry = GetAttr(node, StringTable.aIR(), -1),
                MinRivalry = GetAttr(node, StringTable.aIq(), int.MinValue),
                RequireRivalSpotWithin = GetAttr(node, StringTable.bOb(), 0f),
                RequireStrategy = GetAttr(node, StringTable.bOC(), false),
                RequireNearbySpot = GetAttr(node, StringTable.bOc(), 0f),
                RequireZoneHeat = GetAttr(node, StringTable.bOD(), 0f),
                CountsTowardCap = GetAttr(node, StringTable.ait(), true),
                AllowInView = GetAttr(node, StringTable.bOd(), true),
                ParkInAlley = GetAttr(node, StringTable.BRP(), false),
                UseShopParking = GetAttr(node, StringTable.bOE(), false),
                AllowActiveCombat = GetAttr(node, StringTable.aiU(), false),
                IntelSilent = GetAttr(node, StringTable.bOe(), false)
            };

            // Pack copies go in first, so the event's own start conditions come after them in list
            // order.
            if (startPack != null) foreach (ConditionDef conditionDef in startPack) eventDefinition.StartConditions.Add(Clone(conditionDef));
            XmlNode startNode = node.SelectSingleNode(StringTable.aJa());
            if (startNode != null) eventDefinition.StartConditions.AddRange(ParseConditionPack(startNode));

            // Either of two child names is accepted; when both exist, only the first is read.
            XmlNode detectNode = node.SelectSingleNode(StringTable.bOF()) ?? node.SelectSingleNode(StringTable.bOf());
            if (detectNode != null)
            {
                eventDefinition.DetectGroupType = GetAttr(detectNode, StringTable.jX());
                eventDefinition.DetectGroupRef = GetAttr(detectNode, StringTable.bOG());
                eventDefinition.DetectMinCount = GetAttr(detectNode, StringTable.bOg(), 2);
                eventDefinition.DetectMaxCount = GetAttr(detectNode, StringTable.bOH(), 0);
                eventDefinition.DetectRadius = GetAttr(detectNode, StringTable.jw(), 80f);
                eventDefinition.DetectRequiresScenario = GetAttr(detectNode, StringTable.bOh(), false);
                eventDefinition.DetectRequiresVehicle = GetAttr(detectNode, StringTable.bOI(), false);
                eventDefinition.DetectRequiresDriver = GetAttr(detectNode, StringTable.bOi(), false);
                eventDefinition.DetectMinVehicleSeats = GetAttr(detectNode, StringTable.bOJ(), 0);
                eventDefinition.DetectMaxVehicleOccupants = GetAttr(detectNode, StringTable.bOj(), 0);
                eventDefinition.DetectSameGroup = GetAttr(detectNode, StringTable.aiY(), false);
                eventDefinition.DetectRequiresMoving = GetAttr(detectNode, StringTable.bOK(), false);
                eventDefinition.DetectRequiresWitness = GetAttr(detectNode, StringTable.bOk(), false);
                eventDefinition.DetectWitnessRadius = GetAttr(detectNode, StringTable.bOL(), 20f);
                // The second attribute name is read only when the first is absent.
                eventDefinition.DetectVehicleClasses = GetAttr(detectNode, StringTable.bOl()) ?? GetAttr(detectNode, StringTable.aIM());
                eventDefinition.RequireInteractionRule = GetAttr(detectNode, StringTable.bOM());
                eventDefinition.DetectGender = GetAttr(detectNode, StringTable.bOm());
            }

            XmlNode responderNode = node.SelectSingleNode(StringTable.bON());
            if (responderNode != null)
            {
                eventDefinition.ResponderGroupRef = GetAttr(responderNode, StringTable.bOG());
                eventDefinition.ResponderGroupType = GetAttr(responderNode, StringTable.jX());
                eventDefinition.PedCount = GetAttr(responderNode, StringTable.bOn(), 2);
                eventDefinition.PedCountMin = GetAttr(responderNode, StringTable.bOO(), -1);
                eventDefinition.PedCountMax = GetAttr(responderNode, StringTable.bOo(), -1);
                // Without a source attribute, ResponderSource takes a fixed default text.
                eventDefinition.ResponderSource = GetAttr(responderNode, StringTable.bOP(), StringTable.agc());
                eventDefinition.FootChance = GetAttr(responderNode, StringTable.bOp(), 0);
                eventDefinition.FallbackGroupRef = GetAttr(responderNode, StringTable.bOQ());
                eventDefinition.SupplierSignature = GetAttr(responderNode, StringTable.bOq());
                eventDefinition.ReceiverSignature = GetAttr(responderNode, StringTable.bOR());
                eventDefinition.AdoptCluster = GetAttr(responderNode, StringTable.bOr(), false);
                eventDefinition.RallyCluster = GetAttr(responderNode, StringTable.bOS(), false);
                eventDefinition.SpawnFactionDogs = GetAttr(responderNode, StringTable.bOs(), true);

                XmlNodeList sourceNodes = responderNode.SelectNodes(StringTable.bOT());
                foreach (XmlNode sourceNode in sourceNodes)
                {
                    string source = GetAttr(sourceNode, StringTable.bOP());
                    // A source element lacking its source attribute is logged with the event name
                    // and skipped.
                    if (string.IsNullOrWhiteSpace(source))
                    {
                        DebugUtils.Log(config, StringTable.bOt() + eventDefinition.Name + StringTable.bOU());
                        continue;
                    }
                    // Tier and Weight are raised to at least 1, so "0" or "-3" become 1; the -1
                    // and 0 defaults on other fields pass through unchanged.
                    eventDefinition.ResponderSources.Add(new ResponderSourceSpec
                    {
                        Source = source.Trim(),
                        Tier = Math.Max(1, GetAttr(sourceNode, StringTable.ahZ(), 1)),
                        Weight = Math.Max(1, GetAttr(sourceNode, StringTable.aIC(), 1)),
                        FootChance = GetAttr(sourceNode, StringTable.bOp(), -1),
                        RequireNearbySpot = GetAttr(sourceNode, StringTable.bOc(), -1f),
                        GroupRef = GetAttr(sourceNode, StringTable.bOG()),
                        Vehicle = GetAttr(sourceNode, StringTable.TextSlot107()),
                        RequireZoneHeat = GetAttr(sourceNode, StringTable.bOD(), -1f),
                        MinDetected = GetAttr(sourceNode, StringTable.bOu(), 0),
                        MaxDetected = GetAttr(sourceNode, StringTable.bOV(), 0),
                        PerDetected = GetAttr(sourceNode, StringTable.bOv(), 0)
                    });
                }
            }
            // Ensures at least one responder source. If no source element gave one, a single entry
            // is built from ResponderSource. When that is blank, including when the responder
            // section is missing and it still holds its initial value, the default text is used.
            if (eventDefinition.ResponderSources.Count == 0)
            {
                eventDefinition.ResponderSources.Add(new ResponderSourceSpec { Source = string.IsNullOrWhiteSpace(eventDefinition.ResponderSource) ? StringTable.agc() : eventDefinition.ResponderSource });
            }

            XmlNode vehiclesNode = node.SelectSingleNode(StringTable.Zo());
            if (vehiclesNode != null)
            {
                XmlNodeList vehicleNodes = vehiclesNode.SelectNodes(StringTable.Ro());
                foreach (XmlNode vehicleNode in vehicleNodes)
                {
                    // Count defaults to 1 with CountMin and CountMax at -1. SpawnDistance takes
                    // the first of three attribute names present and defaults to 180.
                    eventDefinition.Vehicles.Add(new SpawnVehicleSpec
                    {
                        Model = GetAttr(vehicleNode, StringTable.aig(), StringTable.IQ()),
                        GroupRef = GetAttr(vehicleNode, StringTable.bOG()),
                        Count = GetAttr(vehicleNode, StringTable.BdH(), 1),
                        CountMin = GetAttr(vehicleNode, StringTable.Vj(), -1),
                        CountMax = GetAttr(vehicleNode, StringTable.OJ(), -1),
                        SpawnDistance = GetAttr(vehicleNode, 180f, StringTable.bfw(), StringTable.bOW(), StringTable.bOw()),
                        UseSiren = GetAttr(vehicleNode, StringTable.bOX(), false),
                        SpawnDelay = GetAttr(vehicleNode, StringTable.bOx(), 0),
                        PedCount = GetAttr(vehicleNode, StringTable.bOn(), -1)
                    });
                }
            }

            XmlNode movementNode = node.SelectSingleNode(StringTable.aDP());
            if (movementNode != null)
            {
                // Each multi-name read stops at the first attribute that exists, even if its text
                // fails to parse.
                eventDefinition.StopDistance = GetAttr(movementNode, 25f, StringTable.bOY(), StringTable.bOy(), StringTable.aIn());
                eventDefinition.FootSpawnDistance = GetAttr(movementNode, -1f, StringTable.bOZ(), StringTable.bOz(), StringTable.bfw());
                eventDefinition.FootSpeed = GetAttr(movementNode, StringTable.boA(), -1f);
                eventDefinition.DriveSpeed = GetAttr(movementNode, StringTable.aIm(), 25f);
                eventDefinition.DrivingStyle = GetAttr(movementNode, StringTable.boa(), 786475);
            }

            XmlNode flyoverNode = node.SelectSingleNode(StringTable.boB());
            if (flyoverNode != null)
            {
                // Model and pilot model stay null when absent; the other flyover fields take the
                // listed defaults.
                eventDefinition.FlyoverModel = GetAttr(flyoverNode, StringTable.aig());
                eventDefinition.FlyoverPilotModel = GetAttr(flyoverNode, StringTable.bob());
                eventDefinition.FlyoverChance = GetAttr(flyoverNode, StringTable.aGu(), 100);
                eventDefinition.FlyoverSpawnDistance = GetAttr(flyoverNode, StringTable.bfw(), 180f);
                eventDefinition.FlyoverAltitude = GetAttr(flyoverNode, StringTable.bfY(), 40f);
                eventDefinition.FlyoverDurationMs = GetAttr(flyoverNode, StringTable.boC(), 20000);
                eventDefinition.FlyoverSearchlight = GetAttr(flyoverNode, StringTable.boc(), false);
                eventDefinition.FlyoverMegaphone = GetAttr(flyoverNode, StringTable.boD(), false);
                eventDefinition.FlyoverInsertionMode = GetAttr(flyoverNode, StringTable.bod());
                eventDefinition.FlyoverUntilInteractionEnds = GetAttr(flyoverNode, StringTable.boE(), false);
            }

            XmlNode targetNode = node.SelectSingleNode(StringTable.Jz());
            if (targetNode != null)
            {
                // The target section replaces Target only when present; Faction falls back to a
                // fixed default text.
                TargetSpec targetSpec = new TargetSpec
                {
                    GroupType = GetAttr(targetNode, StringTable.jX()),
                    Faction = GetAttr(targetNode, StringTable.TextSlot356(), StringTable.Oj()),
                    Solo = GetAttr(targetNode, StringTable.boe(), false),
                    Radius = GetAttr(targetNode, StringTable.jw(), 15f)
                };
                string groupsText = GetAttr(targetNode, StringTable.apY());
                if (!string.IsNullOrEmpty(groupsText))
                {
                    // Groups are comma-separated; blank items are dropped and the rest trimmed, so
                    // "a, ,b" yields "a" and "b".
                    string[] groupNames = groupsText.Split(new char[]
                    {
                        ','
                    });
                    foreach (string groupName in groupNames)
                    {
                        if (!string.IsNullOrWhiteSpace(groupName))
                        {
                            targetSpec.Groups.Add(groupName.Trim());
                        }
                    }
                }
                eventDefinition.Target = targetSpec;
            }

            XmlNode arrivalNode = node.SelectSingleNode(StringTable.boF());
            if (arrivalNode != null)
            {
                eventDefinition.ArrivalMode = GetAttr(arrivalNode, StringTable.afO(), StringTable.agd());
                eventDefinition.ArrivalScenarioFile = GetAttr(arrivalNode, StringTable.agm());
                eventDefinition.ExitVehicle = GetAttr(arrivalNode, StringTable.bof(), false);
                eventDefinition.AnnounceArrival = GetAttr(arrivalNode, StringTable.boG(), true);
                // A negative wanted level such as "-2" becomes 0.
                eventDefinition.ArrivalWantedLevel = Math.Max(0, GetAttr(arrivalNode, StringTable.bog(), 0));
                eventDefinition.ReinforceActiveInteraction = GetAttr(arrivalNode, StringTable.boH(), false);
                // Pursuit tunables (fall back to existing defaults when absent).
                eventDefinition.DismountDriveSpeed = GetAttr(arrivalNode, StringTable.aIm(), eventDefinition.DismountDriveSpeed);
                eventDefinition.DismountEscapeSpeed = GetAttr(arrivalNode, StringTable.aIN(), eventDefinition.DismountEscapeSpeed);
                eventDefinition.TargetReaction = GetAttr(arrivalNode, StringTable.aIQ(), eventDefinition.TargetReaction);
                // Reads the same attribute name as the third stop-distance alias in the movement
                // section, but only from the arrival element.
                eventDefinition.MotoCarjackStopDistance = GetAttr(arrivalNode, StringTable.aIn(), eventDefinition.MotoCarjackStopDistance);
                eventDefinition.MotoCarjackBlockPlacementTimeoutMs = GetAttr(arrivalNode, StringTable.boh(), eventDefinition.MotoCarjackBlockPlacementTimeoutMs);
                eventDefinition.MotoCarjackAimSeatedMs = GetAttr(arrivalNode, StringTable.boI(), eventDefinition.MotoCarjackAimSeatedMs);
                eventDefinition.MotoCarjackTimeoutMs = GetAttr(arrivalNode, StringTable.boi(), eventDefinition.MotoCarjackTimeoutMs);
                eventDefinition.MotoCarjackEscortMinDistance = GetAttr(arrivalNode, StringTable.boJ(), eventDefinition.MotoCarjackEscortMinDistance);
                eventDefinition.MotoCarjackEscortSpeed = GetAttr(arrivalNode, StringTable.boj(), eventDefinition.MotoCarjackEscortSpeed);
                eventDefinition.MotoCarjackEscortClearDistance = GetAttr(arrivalNode, StringTable.boK(), eventDefinition.MotoCarjackEscortClearDistance);
                eventDefinition.MotoCarjackEscortTimeoutMs = GetAttr(arrivalNode, StringTable.bok(), eventDefinition.MotoCarjackEscortTimeoutMs);
            }

            XmlNode escapesNode = node.SelectSingleNode(StringTable.boL());
            if (escapesNode != null)
            {
                foreach (XmlNode escapeNode in escapesNode.SelectNodes(StringTable.Xv()))
                {
                    // NaN marks an absent or unparsable coordinate, and a point missing any of the
                    // three is skipped.
                    float ex = GetAttr(escapeNode, StringTable.aWH(), float.NaN);
                    float ey = GetAttr(escapeNode, StringTable.BeX(), float.NaN);
                    float ez = GetAttr(escapeNode, StringTable.Bex(), float.NaN);
                    if (float.IsNaN(ex) || float.IsNaN(ey) || float.IsNaN(ez)) continue;
                    eventDefinition.EscapeDestinations.Add(new InteractV.Models.EscapeDestinationSpec
                    {
                        Name = GetAttr(escapeNode, StringTable.agG()),
                        Position = new GTA.Math.Vector3(ex, ey, ez),
                        Weight = Math.Max(1, GetAttr(escapeNode, StringTable.aIC(), 1))
                    });
                }
            }

            XmlNode bystanderNode = node.SelectSingleNode(StringTable.bol());
            if (bystanderNode != null)
            {
                // Once the section exists, the reaction is enabled unless the attribute says
                // otherwise.
                eventDefinition.BystanderReactionEnabled = GetAttr(bystanderNode, StringTable.VE(), true);
                eventDefinition.BystanderReactionEventType = GetAttr(bystanderNode, StringTable.boM(), 108);
                eventDefinition.BystanderReactionRadius = GetAttr(bystanderNode, StringTable.jw(), 25f);
            }

            // Cloned pack conditions come before the event's own cancel conditions.
            if (cancelPack != null) foreach (ConditionDef conditionDef in cancelPack) eventDefinition.CancelConditions.Add(Clone(conditionDef));
            XmlNode cancelNode = node.SelectSingleNode(StringTable.aJC());
            if (cancelNode != null)
            {
                // Parsed inline the same way ParseConditionPack does it. Only elements with the
                // condition name count. The type attribute becomes Type, and every other attribute
                // goes into Params by name.
                foreach (XmlNode conditionNode in cancelNode.ChildNodes)
                {
                    if (conditionNode.NodeType != XmlNodeType.Element || conditionNode.Name != StringTable.aJB()) continue;
                    ConditionDef condition = new ConditionDef { Type = GetAttr(conditionNode, StringTable.aGv(), StringTable.Jl()) };
                    if (conditionNode.Attributes != null) foreach (XmlAttribute attribute in conditionNode.Attributes)
                    {
                        if (attribute.Name != StringTable.aGv()) condition.Params[attribute.Name] = attribute.Value;
                    }
                    eventDefinition.CancelConditions.Add(condition);
                }
            }

            XmlNode blipNode = node.SelectSingleNode(StringTable.bom());
            if (blipNode != null)
            {
                eventDefinition.BlipEnabled = GetAttr(blipNode, StringTable.VE(), false);
                // This overload reads its own two attribute names instead of one passed by the
                // caller, defaulting to the numeric color 66.
                eventDefinition.BlipColor = GetAttr(blipNode, (BlipColor)66);
                // Sprite names parse case-insensitively, and numeric text is also accepted.
                eventDefinition.BlipSprite = GetAttr(blipNode, StringTable.boN(), BlipSprite.Standard);
                eventDefinition.BlipScale = GetAttr(blipNode, StringTable.bon(), 1.1f);
            }
            XmlNode leadNode = node.SelectSingleNode(StringTable.boO());
            // When the experimental check rejects the lead section, none of its fields are read
            // and they keep EventDefinition's values.
            if (leadNode != null && !ConfigPersistence.ShouldSkipExperimentalEntry(config, leadNode, false, StringTable.boo(), eventDefinition.Name))
            {
                eventDefinition.PlayerLeadProposalEnabled = GetAttr(leadNode, StringTable.VE(), false);
                eventDefinition.PlayerLeadProposalRadius = GetAttr(leadNode, StringTable.jw(), 20f);
                eventDefinition.PlayerLeadProposalCooldownMs = GetAttr(leadNode, StringTable.aiP(), 300000);
            }
            return eventDefinition;
        }

        /// <summary>
        /// Returns an empty list, never null, for a missing pack, so callers iterate without
        /// checks. Comments, text and other-named elements are skipped.
        /// </summary>
        private static List<ConditionDef> ParseConditionPack(XmlNode packNode)
        {
            List<ConditionDef> list = new List<ConditionDef>();
            if (packNode == null) return list;
            foreach (XmlNode node in packNode.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element || node.Name != StringTable.aJB()) continue;
                ConditionDef def = new ConditionDef { Type = GetAttr(node, StringTable.aGv(), StringTable.Jl()) };
                if (node.Attributes != null) foreach (XmlAttribute attribute in node.Attributes)
                {
                    if (attribute.Name != StringTable.aGv()) def.Params[attribute.Name] = attribute.Value;
                }
                list.Add(def);
            }
            return list;
        }

        /// <summary>
        /// Copies Type and each Params entry into a new ConditionDef, so events sharing a pack own
        /// separate objects and editing one event's Params leaves its siblings untouched. A null
        /// source yields null Type and no params.
        /// </summary>
        private static ConditionDef Clone(ConditionDef source)
        {
            ConditionDef condition = new ConditionDef { Type = source?.Type };
            if (source?.Params != null)
            {
                foreach (KeyValuePair<string, string> param in source.Params) condition.Params[param.Key] = param.Value;
            }
            return condition;
        }

        /// <summary>
        /// Enum.TryParse ignores case and also accepts numeric text such as "3"; absent or unknown
        /// text gives defaultValue.
        /// </summary>
        private static T GetAttr<T>(XmlNode node, string name, T defaultValue) where T : struct
        {
            string text = node.Attributes?[name]?.Value?.Trim();
            if (text == null) return defaultValue;
            return Enum.TryParse<T>(text, true, out T result) ? result : defaultValue;
        }

        /// <summary>
        /// Reads the first of two attribute names present; blank text gives defaultValue.
        /// </summary>
        private static BlipColor GetAttr(XmlNode node, BlipColor defaultValue)
        {
            string raw = (node.Attributes?[StringTable.boP()]?.Value ?? node.Attributes?[StringTable.bop()]?.Value)?.Trim();
            if (string.IsNullOrWhiteSpace(raw)) return defaultValue;
            // Integer text is cast directly, so "5" gives (BlipColor)5 before any name matching.
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
                return (BlipColor)parsed;
            // Names are lowercased, then checked against a fixed set that maps to enum members or
            // numeric colors; two names share value 55.
            string key = raw.Trim().ToLowerInvariant();
            if (key == StringTable.boQ()) return BlipColor.White;
            if (key == StringTable.boR()) return BlipColor.Red;
            if (key == StringTable.boq()) return BlipColor.Green;
            if (key == StringTable.bor()) return BlipColor.Blue;
            if (key == StringTable.bot()) return (BlipColor)66;
            if (key == StringTable.boU()) return (BlipColor)51;
            if (key == StringTable.bou()) return (BlipColor)50;
            if (key == StringTable.boS()) return (BlipColor)61;
            if (key == StringTable.bos() || key == StringTable.boT()) return (BlipColor)55;
            // Anything unmatched falls back to case-insensitive enum name parsing on the raw text,
            // then to defaultValue.
            return Enum.TryParse<BlipColor>(raw, true, out BlipColor parsedColor) ? parsedColor : defaultValue;
        }

        /// <summary>
        /// Only an absent attribute gives defaultValue; a whitespace-only attribute trims to empty
        /// text and is returned as is.
        /// </summary>
        private static string GetAttr(XmlNode node, string name, string defaultValue)
        {
            string text = node?.Attributes?[name]?.Value?.Trim();
            return text ?? defaultValue;
        }

        private static string GetAttr(XmlNode node, string name)
        {
            return node?.Attributes?[name]?.Value?.Trim();
        }

        /// <summary>
        /// "True" or " false " parse in any case after trimming; "1", "yes" or empty text give
        /// defaultValue.
        /// </summary>
        private static bool GetAttr(XmlNode node, string name, bool defaultValue)
        {
            string text = node?.Attributes?[name]?.Value?.Trim();
            if (text == null) return defaultValue;
            return bool.TryParse(text, out bool result) ? result : defaultValue;
        }

        /// <summary>
        /// Invariant culture: " 42 " gives 42, while "4.5", "" or an overflowing number give
        /// defaultValue.
        /// </summary>
        private static int GetAttr(XmlNode node, string name, int defaultValue)
        {
            string text = node?.Attributes?[name]?.Value?.Trim();
            if (text == null) return defaultValue;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : defaultValue;
        }

        /// <summary>
        /// Invariant culture with a decimal point only: "1.5" gives 1.5 under any locale, while
        /// "1,5" gives defaultValue.
        /// </summary>
        private static float GetAttr(XmlNode node, string name, float defaultValue)
        {
            string text = node?.Attributes?[name]?.Value?.Trim();
            if (text == null) return defaultValue;
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) ? result : defaultValue;
        }

        /// <summary>
        /// Tries names in order and stops at the first attribute that exists. If the first name
        /// holds "abc" and the second "30", the result is defaultValue, not 30. A null name list
        /// also gives defaultValue.
        /// </summary>
        private static float GetAttr(XmlNode node, float defaultValue, params string[] attrs)
        {
            if (attrs == null) return defaultValue;
            foreach (string current in attrs)
            {
                string text = node?.Attributes?[current]?.Value?.Trim();
                if (text != null)
                {
                    return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) ? result : defaultValue;
                }
            }
            return defaultValue;
        }
    }
}
