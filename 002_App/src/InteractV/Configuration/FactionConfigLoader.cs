/*
 * Reads a faction profile XML into a new FactionProfileConfig: an optional tick interval on the
 * root element plus event modifiers, each holding need/add effects. A missing file or root element
 * returns the default profile. On a parse error, a ticker notification is shown and the profile
 * filled so far is still returned.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using GTA;
using InteractV.Models;
using Localization;

namespace InteractV.Configuration
{
    public static class FactionConfigLoader
    {
        public static FactionProfileConfig LoadProfile(string path)
        {
            FactionProfileConfig profile = new FactionProfileConfig();
            if (!File.Exists(path)) return profile;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);

                XmlNode root = doc.SelectSingleNode(StringTable.boV());
                if (root == null) return profile;

                int tickInterval;
                // Parsed with the current culture; an absent or non-numeric value keeps the
                // profile's default interval.
                if (root.Attributes[StringTable.bov()] != null && int.TryParse(root.Attributes[StringTable.bov()].Value, out tickInterval))
                                    profile.TickInterval = tickInterval;

                XmlNode eventModifiers = root.SelectSingleNode(StringTable.boW());
                if (eventModifiers != null)
                {
                    XmlNodeList modifierList = eventModifiers.SelectNodes(StringTable.bow());
                    foreach (XmlNode modifierNode in modifierList)
                    {
                        FactionEventModifier modifier = new FactionEventModifier();
                        modifier.EventType = modifierNode.Attributes[StringTable.aGv()]?.Value ?? StringTable.IQ();

                        // Modifiers whose type is null or empty after the fallback are skipped
                        // together with their effects.
                        if (string.IsNullOrEmpty(modifier.EventType)) continue;

                        XmlNodeList effectList = modifierNode.SelectNodes(StringTable.boX());
                        foreach (XmlNode effectNode in effectList)
                        {
                            StrategyEffect effect = new StrategyEffect();
                            // Need falls back to a fixed default text when the attribute is
                            // absent.
                            effect.Need = effectNode.Attributes[StringTable.box()]?.Value ?? StringTable.IQ();
                            // This parse uses the invariant culture, so "0.5" reads the same
                            // whatever the locale.
                            if (effectNode.Attributes[StringTable.bLE()] != null && float.TryParse(effectNode.Attributes[StringTable.bLE()].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var add))
                                effect.Add = add;
                            // An effect is added even without a valid add value, keeping
                            // StrategyEffect's default Add.
                            modifier.Effects.Add(effect);
                        }

                        profile.EventModifiers.Add(modifier);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, without the file path.
                GTA.UI.Notification.PostTicker(StringTable.boY() + ex.Message, true, true);
            }
            return profile;
        }
    }
}
