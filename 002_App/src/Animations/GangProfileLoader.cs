/*
 * Builds a GangProfile for each merged gang definition document and stores it in
 * config.GangLoadouts, keyed by GangId. LoadGangProfiles picks the first existing definitions
 * directory and collects its XML files recursively. It passes them, with the name
 * gang_loadouts.xml, to ResourceLoader.GetMergedXmls, then reads each document's <GangLoadout>
 * element section by section into one profile. It also records each valid ped model hash against
 * its gang in a local cache, which replaces PedUtils.PopGroupCache only after every document is
 * read. GangProfileSections.ReadGreetings runs last over the same documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using GTA;
using GTA.Native;
using GTA.UI;
using App.PhoneSettings;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using Support;

namespace Animations
{
    /// <summary>
    /// Holds no state of its own; all output goes into the Config passed in and into
    /// PedUtils.PopGroupCache.
    /// </summary>
    internal static class GangProfileLoader
    {
        /// <summary>
        /// The directories are tried in the given order and only the first one that exists is
        /// searched; later directories are ignored even if they also exist.
        /// </summary>
        public static void LoadGangProfiles(IEnumerable<string> directories, Config config)
        {
            // Stays null when no listed directory exists; files then stays null too, and
            // GetMergedXmls receives null as its file list.
            string definitionsDirectory = null;
            foreach (string directory in directories)
            {
                if (Directory.Exists(directory))
                {
                    definitionsDirectory = directory;
                    break;
                }
            }
            string[] files = null;
            if (!string.IsNullOrEmpty(definitionsDirectory))
            {
                // SearchOption.AllDirectories includes *.xml files in every subfolder, so
                // definitions may sit in nested folders.
                files = Directory.GetFiles(definitionsDirectory, "*.xml", SearchOption.AllDirectories);
            }
            // Cleared before the merged documents are checked. If none are found, the method
            // returns with an empty gang set, while PedUtils.PopGroupCache keeps its previous
            // value because the assignment at the end is never reached.
            config.GangLoadouts.Clear();
            // Maps a ped model hash to the gang whose <Models> list named it; built locally and
            // handed to PedUtils only once all documents are read.
            Dictionary<int, GangId> popGroupCache = new Dictionary<int, GangId>();
            Dictionary<string, XmlDocument> mergedXmls = ResourceLoader.GetMergedXmls("gang_loadouts.xml", files, config);
            if (mergedXmls.Count == 0)
            {
                Notification.PostTicker("~o~[GangLoadout]~w~ No <GangLoadout> definitions found. Place gang_loadout.xml in Documents\\My Games\\InteractV\\Definitions\\", true, true);
                return;
            }
            foreach (KeyValuePair<string, XmlDocument> entry in mergedXmls)
            {
                string key = entry.Key;
                // Each document is read inside its own try, so an exception stops only that
                // document. The profile is added to config.GangLoadouts only at the very end, so a
                // document that throws part way contributes no profile, though model hashes it
                // already put into popGroupCache stay there.
                try
                {
                    // The // path finds the first <GangLoadout> anywhere in the document, so only
                    // one gang is read per document. A document without one, or whose element
                    // lacks a name attribute, is skipped without any message.
                    XmlNode loadoutNode = entry.Value.SelectSingleNode("//GangLoadout");
                    if (loadoutNode != null)
                    {
                        XmlAttribute nameAttribute = loadoutNode.Attributes["name"];
                        if (nameAttribute != null)
                        {
                            string refName = nameAttribute.Value;
                            // Several documents can map to the same GangId; the ContainsKey check
                            // before storing decides which profile is kept.
                            GangId gangId = GangProfile.MapRefNameToGangId(refName);
                            bool playerHostile = true;
                            XmlAttribute civilianAttribute = loadoutNode.Attributes["civilian"];
                            // Only the text true, in any letter case, makes the gang non-hostile;
                            // a missing attribute or any other value, such as yes or 1, keeps
                            // PlayerHostile true.
                            if (civilianAttribute != null && civilianAttribute.Value.ToLower() == "true")
                            {
                                playerHostile = false;
                            }
                            // Defaults apply when an attribute is absent: GANG_1 for the group
                            // type, an empty relationship group, and -1 for both colour indexes.
                            string groupType = XmlAttributeReader.ReadString(loadoutNode, "type", "GANG_1");
                            string relationshipGroup = XmlAttributeReader.ReadString(loadoutNode, "relationshipGroup", "");
                            int blipColorIndex = XmlAttributeReader.ReadBlipColor(loadoutNode, "blipColor", -1);
                            int vehicleColorIndex = XmlAttributeReader.ReadInt(loadoutNode, "vehicleColor", -1);
                            GangProfile gangProfile = new GangProfile
                            {
                                RefName = refName,
                                GangId = gangId,
                                GroupType = groupType,
                                PlayerHostile = playerHostile,
                                RelationshipGroup = relationshipGroup,
                                BlipColorIndex = blipColorIndex,
                                VehicleColorIndex = vehicleColorIndex
                            };
                            // These two helpers fill messaging, home turf and dialogue fields
                            // directly on the new profile before the remaining sections are read.
                            GangProfileSections.ReadMessaging(loadoutNode, gangProfile);
                            GangProfileSections.ReadHomeTurfAndDialogue(loadoutNode, gangProfile);
                            XmlNode recruitmentNode = loadoutNode.SelectSingleNode("Recruitment");
                            if (recruitmentNode != null)
                            {
                                foreach (XmlNode weaponNode in recruitmentNode.SelectNodes("Weapon"))
                                {
                                    // A Weapon element without a weapon attribute, or with only
                                    // whitespace, gives null or an empty string and is skipped.
                                    string weaponName = weaponNode.Attributes["weapon"]?.Value?.Trim();
                                    if (!string.IsNullOrEmpty(weaponName))
                                    {
                                        uint weaponHashValue;
                                        WeaponHash weaponHash;
                                        // A name that parses as a WeaponHash member, ignoring
                                        // case, takes that enum value; any other name is hashed in
                                        // game with GET_HASH_KEY. Either way the int result is
                                        // cast to uint, which in the default unchecked context
                                        // keeps the bit pattern, so -1 would become 4294967295.
                                        weaponHashValue = (uint)(Enum.TryParse<WeaponHash>(weaponName, true, out weaponHash) ? (int)weaponHash : Function.Call<int>(Hash.GET_HASH_KEY, new InputArgument[] { weaponName }));
                                        LoadoutItem loadoutItem = new LoadoutItem
                                        {
                                            Weapon = weaponName,
                                            Hash = weaponHashValue,
                                            Ammo = XmlAttributeReader.ReadInt(weaponNode, "ammo", 200),
                                            Chance = XmlAttributeReader.ReadFloat(weaponNode, "chance", 1f),
                                            Melee = XmlAttributeReader.ReadBool(weaponNode, "melee", false)
                                        };
                                        // Read after the initializer because the default depends
                                        // on Melee: a melee weapon with no tier attribute gets
                                        // tier 1, and any other weapon gets tier 2.
                                        loadoutItem.Tier = XmlAttributeReader.ReadInt(weaponNode, "tier", loadoutItem.Melee ? 1 : 2);
                                        string weaponFlags = weaponNode.Attributes["flags"]?.Value ?? "";
                                        // Flags are matched as case-insensitive substrings of the
                                        // whole attribute. A value like infiniteAmmo,equip sets
                                        // both InfiniteAmmo and EquipThisWeapon, whatever
                                        // separator is used.
                                        if (weaponFlags.IndexOf("infiniteAmmo", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            loadoutItem.InfiniteAmmo = true;
                                        }
                                        if (weaponFlags.IndexOf("equip", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            loadoutItem.EquipThisWeapon = true;
                                        }
                                        gangProfile.Loadout.Add(loadoutItem);
                                    }
                                }
                            }
                            XmlNode dogsNode = loadoutNode.SelectSingleNode("Dogs");
                            if (dogsNode != null)
                            {
                                // Both counts default to 0 when their attribute is absent, and no
                                // ordering between min and max is enforced here.
                                gangProfile.Dogs.CountMin = XmlAttributeReader.ReadInt(dogsNode, "min", 0);
                                gangProfile.Dogs.CountMax = XmlAttributeReader.ReadInt(dogsNode, "max", 0);
                                foreach (XmlNode dogModelNode in dogsNode.SelectNodes("Model"))
                                {
                                    // Each dog model needs a non-empty name attribute; its weight
                                    // defaults to 1.
                                    string dogModel = dogModelNode.Attributes["name"]?.Value?.Trim();
                                    if (!string.IsNullOrEmpty(dogModel))
                                    {
                                        gangProfile.Dogs.Models.Add(new FactionDogModel
                                        {
                                            Model = dogModel,
                                            Weight = XmlAttributeReader.ReadInt(dogModelNode, "weight", 1)
                                        });
                                    }
                                }
                            }
                            // Read from the <GangLoadout> element itself, not a child, and
                            // defaults to true when absent.
                            gangProfile.PilotCanUseVehicleWeapons = XmlAttributeReader.ReadBool(loadoutNode, "pilotCanUseVehicleWeapons", true);
                            XmlNode territoriesNode = loadoutNode.SelectSingleNode("Territories");
                            if (territoriesNode != null)
                            {
                                string zones = XmlAttributeReader.ReadString(territoriesNode, "zones", "");
                                if (!string.IsNullOrEmpty(zones))
                                {
                                    foreach (string zone in zones.Split(new char[] { ',' }))
                                    {
                                        // Zones are trimmed and upper-cased, so "Davis , vinewood"
                                        // yields DAVIS and VINEWOOD. Empty pieces from doubled
                                        // commas are dropped, and duplicates are kept.
                                        string zoneName = zone.Trim().ToUpper();
                                        if (!string.IsNullOrEmpty(zoneName))
                                        {
                                            gangProfile.Territories.Add(zoneName);
                                        }
                                    }
                                }
                            }
                            XmlNode vehiclesNode = loadoutNode.SelectSingleNode("Vehicles");
                            if (vehiclesNode != null && !string.IsNullOrEmpty(vehiclesNode.InnerText))
                            {
                                // The comma list is kept as written after trimming, duplicates
                                // included. Class models read later are merged in only if not
                                // already present.
                                string[] vehicleNames = vehiclesNode.InnerText.Split(new char[] { ',' });
                                for (int i = 0; i < vehicleNames.Length; i++)
                                {
                                    string vehicleName = vehicleNames[i].Trim();
                                    if (!string.IsNullOrEmpty(vehicleName))
                                    {
                                        gangProfile.Vehicles.Add(vehicleName);
                                    }
                                }
                            }
                            XmlNode driveByPickupNode = loadoutNode.SelectSingleNode("DriveByPickupVehicles");
                            if (driveByPickupNode != null && !string.IsNullOrEmpty(driveByPickupNode.InnerText))
                            {
                                // Parsed the same way as <Vehicles>, but into a separate list that
                                // vehicle classes never add to.
                                string[] pickupVehicleNames = driveByPickupNode.InnerText.Split(new char[] { ',' });
                                for (int k = 0; k < pickupVehicleNames.Length; k++)
                                {
                                    string pickupVehicleName = pickupVehicleNames[k].Trim();
                                    if (!string.IsNullOrEmpty(pickupVehicleName))
                                    {
                                        gangProfile.DriveByPickupVehicles.Add(pickupVehicleName);
                                    }
                                }
                            }
                            XmlNode vehicleClassesNode = loadoutNode.SelectSingleNode("VehicleClasses");
                            if (vehicleClassesNode != null)
                            {
                                foreach (XmlNode classNode in vehicleClassesNode.SelectNodes("Class"))
                                {
                                    // DriveByFlag has three values: -1 when the driveby attribute
                                    // is missing, otherwise 1 or 0 from ReadBool with true as its
                                    // fallback. The other fields default to 4 seats, cost 0,
                                    // weight 1 and -1 for both hours.
                                    VehicleClassSpec vehicleClassSpec = new VehicleClassSpec
                                    {
                                        Name = (classNode.Attributes?["name"]?.Value ?? "").Trim(),
                                        Seats = XmlAttributeReader.ReadInt(classNode, "seats", 4),
                                        Cost = XmlAttributeReader.ReadInt(classNode, "cost", 0),
                                        Weight = XmlAttributeReader.ReadInt(classNode, "weight", 1),
                                        HourStart = XmlAttributeReader.ReadInt(classNode, "hourStart", -1),
                                        HourEnd = XmlAttributeReader.ReadInt(classNode, "hourEnd", -1),
                                        DriveByFlag = ((classNode.Attributes?["driveby"] == null) ? -1 : (XmlAttributeReader.ReadBool(classNode, "driveby", true) ? 1 : 0))
                                    };
                                    // The class's models come from its inner text as a comma list;
                                    // a null inner text is treated as empty.
                                    string[] classModels = (classNode.InnerText ?? "").Split(new char[] { ',' });
                                    for (int l = 0; l < classModels.Length; l++)
                                    {
                                        string classModel = classModels[l].Trim();
                                        if (!string.IsNullOrEmpty(classModel))
                                        {
                                            vehicleClassSpec.Models.Add(classModel);
                                        }
                                    }
                                    // A class is kept only with a non-empty name and at least one
                                    // model. Its models are then merged into the profile's
                                    // Vehicles without duplicates; for example, Vehicles a,b plus
                                    // class models b,c gives a,b,c.
                                    if (vehicleClassSpec.Models.Count != 0 && !string.IsNullOrEmpty(vehicleClassSpec.Name))
                                    {
                                        gangProfile.VehicleClasses.Add(vehicleClassSpec);
                                        foreach (string classModel in vehicleClassSpec.Models)
                                        {
                                            if (!gangProfile.Vehicles.Contains(classModel))
                                            {
                                                gangProfile.Vehicles.Add(classModel);
                                            }
                                        }
                                    }
                                }
                            }
                            XmlNode greetSpeechesNode = loadoutNode.SelectSingleNode("GreetSpeeches");
                            if (greetSpeechesNode != null && !string.IsNullOrEmpty(greetSpeechesNode.InnerText))
                            {
                                // Greeting speech names follow the same comma-list rules, with
                                // duplicates kept.
                                string[] greetSpeeches = greetSpeechesNode.InnerText.Split(new char[] { ',' });
                                for (int m = 0; m < greetSpeeches.Length; m++)
                                {
                                    string greetSpeech = greetSpeeches[m].Trim();
                                    if (!string.IsNullOrEmpty(greetSpeech))
                                    {
                                        gangProfile.GreetSpeeches.Add(greetSpeech);
                                    }
                                }
                            }
                            XmlNode operationBehaviorNode = loadoutNode.SelectSingleNode("OperationBehavior");
                            if (operationBehaviorNode != null)
                            {
                                // One debug flag on <OperationBehavior> is passed to
                                // ShouldSkipExperimentalEntry for every strategy under it, with
                                // RefName:operation as the entry name.
                                bool debug = XmlAttributeReader.ReadBool(operationBehaviorNode, "debug", false);
                                foreach (XmlNode strategyNode in operationBehaviorNode.SelectNodes("Strategy"))
                                {
                                    string operation = XmlAttributeReader.ReadString(strategyNode, "operation", "").Trim();
                                    string arrival = XmlAttributeReader.ReadString(strategyNode, "arrival", "").Trim();
                                    // A strategy needs both operation and arrival, and
                                    // ShouldSkipExperimentalEntry must return false, before it is built.
                                    if (!string.IsNullOrEmpty(operation) && !string.IsNullOrEmpty(arrival) && !ConfigPersistence.ShouldSkipExperimentalEntry(config, strategyNode, debug, "gangloadout", gangProfile.RefName + ":" + operation))
                                    {
                                        // Weight is raised to at least 1, so 0 or -3 both become
                                        // 1. Hours default to -1, and weapon, firing and betrayal
                                        // default to empty strings.
                                        StrategySpec strategySpec = new StrategySpec
                                        {
                                            Operation = operation,
                                            Arrival = arrival,
                                            Weight = Math.Max(1, XmlAttributeReader.ReadInt(strategyNode, "weight", 1)),
                                            HourStart = XmlAttributeReader.ReadInt(strategyNode, "hourStart", -1),
                                            HourEnd = XmlAttributeReader.ReadInt(strategyNode, "hourEnd", -1),
                                            Weapon = XmlAttributeReader.ReadString(strategyNode, "weapon", "").Trim(),
                                            Firing = XmlAttributeReader.ReadString(strategyNode, "firing", "").Trim(),
                                            Betrayal = XmlAttributeReader.ReadString(strategyNode, "betrayal", "").Trim()
                                        };
                                        // vehicles is a comma list; blank or whitespace-only
                                        // pieces are skipped.
                                        foreach (string strategyVehicle in XmlAttributeReader.ReadString(strategyNode, "vehicles", "").Split(new char[] { ',' }))
                                        {
                                            string strategyVehicleName = strategyVehicle.Trim();
                                            if (!string.IsNullOrWhiteSpace(strategyVehicleName))
                                            {
                                                strategySpec.Vehicles.Add(strategyVehicleName);
                                            }
                                        }
                                        strategySpec.VehicleClass = XmlAttributeReader.ReadString(strategyNode, "vehicleClass", "").Trim();
                                        // The nullable fields below are set only when their
                                        // attribute is present, so null means the XML left the
                                        // value unspecified.
                                        if (strategyNode.Attributes["driveSpeed"] != null)
                                        {
                                            strategySpec.DriveSpeed = new int?(XmlAttributeReader.ReadInt(strategyNode, "driveSpeed", 25));
                                        }
                                        if (strategyNode.Attributes["escapeSpeed"] != null)
                                        {
                                            strategySpec.EscapeSpeed = new float?(XmlAttributeReader.ReadFloat(strategyNode, "escapeSpeed", 50f));
                                        }
                                        // shootDist takes precedence, and only when it is missing
                                        // does detonateDist fill ShootDistance. detonateDist is a
                                        // different attribute from detonateDistance, which fills
                                        // DetonateDistance on its own.
                                        if (strategyNode.Attributes["shootDist"] != null)
                                        {
                                            strategySpec.ShootDistance = new float?(XmlAttributeReader.ReadFloat(strategyNode, "shootDist", 50f));
                                        }
                                        else if (strategyNode.Attributes["detonateDist"] != null)
                                        {
                                            strategySpec.ShootDistance = new float?(XmlAttributeReader.ReadFloat(strategyNode, "detonateDist", 80f));
                                        }
                                        if (strategyNode.Attributes["detonateDistance"] != null)
                                        {
                                            strategySpec.DetonateDistance = new float?(XmlAttributeReader.ReadFloat(strategyNode, "detonateDistance", 8f));
                                        }
                                        if (strategyNode.Attributes["timeoutMs"] != null)
                                        {
                                            strategySpec.TimeoutMs = new int?(XmlAttributeReader.ReadInt(strategyNode, "timeoutMs", 30000));
                                        }
                                        if (strategyNode.Attributes["headshotChance"] != null)
                                        {
                                            // Clamped to 0..100, so 150 becomes 100 and -5 becomes
                                            // 0.
                                            strategySpec.HeadshotChance = new int?(Math.Max(0, Math.Min(100, XmlAttributeReader.ReadInt(strategyNode, "headshotChance", 100))));
                                        }
                                        if (strategyNode.Attributes["targetReaction"] != null)
                                        {
                                            strategySpec.TargetReaction = new bool?(XmlAttributeReader.ReadBool(strategyNode, "targetReaction", false));
                                        }
                                        strategySpec.SceneFile = XmlAttributeReader.ReadString(strategyNode, "file", "").Trim();
                                        // Negative costs become 0; a missing cost is 0 as well.
                                        strategySpec.Cost = Math.Max(0, XmlAttributeReader.ReadInt(strategyNode, "cost", 0));
                                        if (strategyNode.Attributes["minRivalry"] != null)
                                        {
                                            strategySpec.MinRivalry = new int?(XmlAttributeReader.ReadInt(strategyNode, "minRivalry", 0));
                                        }
                                        if (strategyNode.Attributes["maxRivalry"] != null)
                                        {
                                            strategySpec.MaxRivalry = new int?(XmlAttributeReader.ReadInt(strategyNode, "maxRivalry", 0));
                                        }
                                        List<StrategySpec> strategies;
                                        // Strategies are grouped by their operation text. A second
                                        // strategy with the same operation is appended to the
                                        // existing list rather than replacing it.
                                        if (!gangProfile.Strategies.TryGetValue(operation, out strategies))
                                        {
                                            strategies = new List<StrategySpec>();
                                            gangProfile.Strategies[operation] = strategies;
                                        }
                                        strategies.Add(strategySpec);
                                    }
                                }
                            }
                            XmlNode factionPersonalityNode = loadoutNode.SelectSingleNode("FactionPersonality");
                            if (factionPersonalityNode != null)
                            {
                                // Needs come from <Need> elements under <Needs>. A need without a
                                // name is skipped; otherwise default, decay and critical fall back
                                // to 50, 0.1 and 30.
                                foreach (XmlNode needNode in factionPersonalityNode.SelectNodes("Needs/Need"))
                                {
                                    FactionNeedDef factionNeedDef = new FactionNeedDef();
                                    factionNeedDef.Name = XmlAttributeReader.ReadString(needNode, "name", "");
                                    if (!string.IsNullOrEmpty(factionNeedDef.Name))
                                    {
                                        factionNeedDef.Default = XmlAttributeReader.ReadFloat(needNode, "default", 50f);
                                        factionNeedDef.Decay = XmlAttributeReader.ReadFloat(needNode, "decay", 0.1f);
                                        factionNeedDef.Critical = XmlAttributeReader.ReadFloat(needNode, "critical", 30f);
                                        gangProfile.FactionNeeds.Add(factionNeedDef);
                                    }
                                }
                                XmlNode capabilitiesNode = factionPersonalityNode.SelectSingleNode("Capabilities");
                                if (capabilitiesNode != null)
                                {
                                    // Aptitude is replaced only when <Capabilities> exists; the
                                    // tier ceiling defaults to 4 and the signature to an empty
                                    // string.
                                    gangProfile.Aptitude = new FactionAptitude
                                    {
                                        WeaponTierCeiling = XmlAttributeReader.ReadInt(capabilitiesNode, "weaponTierCeiling", 4),
                                        Signature = XmlAttributeReader.ReadString(capabilitiesNode, "signature", "")
                                    };
                                }
                            }
                            XmlNode personalityNode = loadoutNode.SelectSingleNode("Personality");
                            if (personalityNode != null)
                            {
                                // Absent attributes fall back to 0.1 aggression, 0.9 fear and 0.5
                                // discipline. Without a <Personality> element, the profile keeps
                                // whatever Personality it already had.
                                gangProfile.Personality = new InteractAI.Runtime.DecisionBrain.PersonalityTraits
                                {
                                    Aggression = XmlAttributeReader.ReadFloat(personalityNode, "aggression", 0.1f),
                                    Fear = XmlAttributeReader.ReadFloat(personalityNode, "fear", 0.9f),
                                    Discipline = XmlAttributeReader.ReadFloat(personalityNode, "discipline", 0.5f)
                                };
                            }
                            XmlNode doctrineNode = loadoutNode.SelectSingleNode("CombatDoctrine");
                            if (doctrineNode != null)
                            {
                                // Each doctrine value defaults to the one on the profile's current
                                // Doctrine, so omitted attributes keep the GangProfile's starting
                                // values. SetAggression then runs on the new object, with 0.5 when
                                // ambientAggression is absent.
                                gangProfile.Doctrine = new CombatDoctrine
                                {
                                    Takedown = XmlAttributeReader.ReadFloat(doctrineNode, "takedown", gangProfile.Doctrine.Takedown),
                                    Execution = XmlAttributeReader.ReadFloat(doctrineNode, "execution", gangProfile.Doctrine.Execution),
                                    Hostage = XmlAttributeReader.ReadFloat(doctrineNode, "hostage", gangProfile.Doctrine.Hostage)
                                };
                                CombatDoctrineAggression.SetAggression(gangProfile.Doctrine, XmlAttributeReader.ReadFloat(doctrineNode, "ambientAggression", 0.5f));
                            }
                            XmlNode racketNode = loadoutNode.SelectSingleNode("Racket");
                            if (racketNode != null)
                            {
                                // Without a demands attribute, the range text 1-2 is what
                                // ParseRange receives; its result gives DemandsMin and DemandsMax.
                                bool greedy = XmlAttributeReader.ReadBool(racketNode, "greedy", false);
                                (int, int) demands = XmlAttributeReader.ParseRange(XmlAttributeReader.ReadString(racketNode, "demands", "1-2"), 1, 1);
                                int demandsMin = demands.Item1;
                                int demandsMax = demands.Item2;
                                gangProfile.Racket = new RacketProfile
                                {
                                    Greedy = greedy,
                                    DemandsMin = demandsMin,
                                    DemandsMax = demandsMax
                                };
                            }
                            XmlNode ambushNode = loadoutNode.SelectSingleNode("Ambush");
                            if (ambushNode != null)
                            {
                                // Each ambush weight defaults to the profile's current value, so a
                                // missing attribute leaves it unchanged.
                                gangProfile.AmbushFightWeight = XmlAttributeReader.ReadFloat(ambushNode, "fightWeight", gangProfile.AmbushFightWeight);
                                gangProfile.AmbushFleeWeight = XmlAttributeReader.ReadFloat(ambushNode, "fleeWeight", gangProfile.AmbushFleeWeight);
                                gangProfile.AmbushCoverWeight = XmlAttributeReader.ReadFloat(ambushNode, "coverWeight", gangProfile.AmbushCoverWeight);
                            }
                            XmlNode proficiencyNode = loadoutNode.SelectSingleNode("Proficiency");
                            if (proficiencyNode != null)
                            {
                                // Accuracy defaults to 50 when the attribute is missing; without a
                                // <Proficiency> element, CombatAccuracy is left as it was.
                                gangProfile.CombatAccuracy = XmlAttributeReader.ReadInt(proficiencyNode, "accuracy", 50);
                            }
                            XmlNode policeReactionNode = loadoutNode.SelectSingleNode("PoliceReaction");
                            if (policeReactionNode != null)
                            {
                                // Defaults are 3000 for look duration, an empty speech bank and 50
                                // for speech chance. Each <State> adds an entry whose type
                                // defaults to Nothing and chance to 33.
                                gangProfile.PoliceReaction = new PoliceReactionProfile
                                {
                                    LookDuration = XmlAttributeReader.ReadInt(policeReactionNode, "lookDuration", 3000),
                                    SpeechBank = XmlAttributeReader.ReadString(policeReactionNode, "speechBank", ""),
                                    SpeechChance = XmlAttributeReader.ReadInt(policeReactionNode, "speechChance", 50)
                                };
                                foreach (XmlNode stateNode in policeReactionNode.SelectNodes("State"))
                                {
                                    gangProfile.PoliceReaction.States.Add(new PoliceReactionStateEntry
                                    {
                                        StateType = XmlAttributeReader.ReadString(stateNode, "type", "Nothing"),
                                        Chance = XmlAttributeReader.ReadInt(stateNode, "chance", 33)
                                    });
                                }
                            }
                            XmlNode modelsNode = loadoutNode.SelectSingleNode("Models");
                            if (modelsNode != null && !string.IsNullOrEmpty(modelsNode.InnerText))
                            {
                                string[] modelNames = modelsNode.InnerText.Split(new char[] { ',' });
                                for (int n = 0; n < modelNames.Length; n++)
                                {
                                    string modelName = modelNames[n].Trim();
                                    if (!string.IsNullOrEmpty(modelName))
                                    {
                                        // Only names that PedLookup.ParseHash turns into a
                                        // non-zero hash are kept, and the list is de-duplicated by
                                        // name. popGroupCache maps the hash to this gang; when two
                                        // documents list the same model, the one read later
                                        // overwrites the entry, whichever profile ends up in
                                        // GangLoadouts.
                                        int modelHash = PedLookup.ParseHash(modelName);
                                        if (modelHash != 0)
                                        {
                                            if (!gangProfile.Models.Contains(modelName))
                                            {
                                                gangProfile.Models.Add(modelName);
                                            }
                                            popGroupCache[modelHash] = gangId;
                                        }
                                    }
                                }
                            }
                            XmlNode spawnModelsNode = loadoutNode.SelectSingleNode("SpawnModels");
                            if (spawnModelsNode != null && !string.IsNullOrEmpty(spawnModelsNode.InnerText))
                            {
                                string[] spawnModelNames = spawnModelsNode.InnerText.Split(new char[] { ',' });
                                for (int s = 0; s < spawnModelNames.Length; s++)
                                {
                                    string spawnModelName = spawnModelNames[s].Trim();
                                    // Spawn models pass the same non-zero hash and de-duplication
                                    // checks as <Models>, but they are not added to popGroupCache.
                                    if (!string.IsNullOrEmpty(spawnModelName) && PedLookup.ParseHash(spawnModelName) != 0 && !gangProfile.SpawnModels.Contains(spawnModelName))
                                    {
                                        gangProfile.SpawnModels.Add(spawnModelName);
                                    }
                                }
                            }
                            XmlNode startingRecruitsNode = loadoutNode.SelectSingleNode("StartingRecruits");
                            if (startingRecruitsNode != null)
                            {
                                foreach (XmlNode recruitNode in startingRecruitsNode.SelectNodes("Recruit"))
                                {
                                    string recruitModel = XmlAttributeReader.ReadString(recruitNode, "model", "").Trim();
                                    string recruitWeapon = XmlAttributeReader.ReadString(recruitNode, "weapon", "").Trim();
                                    // A recruit is kept only when both model and weapon are
                                    // non-empty after trimming.
                                    if (!string.IsNullOrEmpty(recruitModel) && !string.IsNullOrEmpty(recruitWeapon))
                                    {
                                        gangProfile.StartingRecruits.Add(new StartingRecruitSpec
                                        {
                                            Model = recruitModel,
                                            Weapon = recruitWeapon
                                        });
                                    }
                                }
                            }
                            XmlNode voiceNode = loadoutNode.SelectSingleNode("Voice");
                            if (voiceNode != null && !string.IsNullOrEmpty(voiceNode.InnerText))
                            {
                                string[] voiceNames = voiceNode.InnerText.Split(new char[] { ',' });
                                for (int v = 0; v < voiceNames.Length; v++)
                                {
                                    string voiceName = voiceNames[v].Trim();
                                    // Voice names are trimmed and de-duplicated, unlike the
                                    // vehicle and speech lists.
                                    if (!string.IsNullOrEmpty(voiceName) && !gangProfile.VoicePool.Contains(voiceName))
                                    {
                                        gangProfile.VoicePool.Add(voiceName);
                                    }
                                }
                            }
                            // The first profile stored for a GangId is kept, and later ones for
                            // the same id are dropped without notice. Which document wins
                            // therefore depends on the order in which GetMergedXmls returns them.
                            if (!config.GangLoadouts.ContainsKey(gangId))
                            {
                                config.GangLoadouts.Add(gangId, gangProfile);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the file-name part of the key is shown, together with the exception's
                    // message.
                    Notification.PostTicker("~o~[GangLoadout]~w~ Error reading '" + Path.GetFileName(key) + "': " + ex.Message, true, true);
                }
            }
            // Runs once after all gang documents are read, over the whole merged set and the
            // filled config.
            GangProfileSections.ReadGreetings(mergedXmls, config);
            // The finished cache replaces the previous one in a single assignment, so hashes from
            // an earlier load that no document names now are gone.
            PedUtils.PopGroupCache = popGroupCache;
        }
    }
}
