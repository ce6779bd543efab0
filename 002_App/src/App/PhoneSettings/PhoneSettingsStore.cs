/*
 * Keeps one player preference flag in a static in-memory cache backed by an XML file whose path
 * comes from PathConfig. Reads are lazy: the first get loads the file, falling back to the
 * caller's default, and later gets return the cached value. A set updates the cache and writes the
 * file at once, and ClearCache makes the next get read the file again. Saving writes a temporary
 * file first and then swaps it into place. Load and save failures are logged through DebugUtils
 * and not rethrown.
 */
using System;
using System.Text;
using System.Xml;
using InteractV.Configuration;
using InteractV.Helpers;
using Localization;

namespace App.PhoneSettings
{
    /// <summary>Ustawienie gracza: `askBeforeOperations`, zapisywane w pliku XML.</summary>
    internal static class PhoneSettingsStore
    {
        private const string RootElementName = "PlayerPhoneSettings";
        private const string AskBeforeOperationsAttribute = "askBeforeOperations";

        /// <summary>
        /// True once the cache holds a value, whether it came from the file, the default or a set;
        /// only ClearCache resets it.
        /// </summary>
        private static bool loaded;

        private static bool askBeforeOperations;

        public static bool GetAskBeforeOperations(Config config, bool defaultValue)
        {
            // The default only matters on the first call after start or ClearCache; later calls
            // return the cached value even if they pass a different default.
            if (!loaded)
            {
                LoadSettings(config, defaultValue);
            }

            return askBeforeOperations;
        }

        public static void SetAskBeforeOperations(Config config, bool value)
        {
            askBeforeOperations = value;
            // Marking the cache loaded stops a later get from replacing the value just set with
            // the file contents or a default.
            loaded = true;
            SaveSettings(config);
        }

        public static void ClearCache()
        {
            // Only the flag is reset; the old value stays in memory until the next get overwrites
            // it by reloading.
            loaded = false;
        }

        private static void LoadSettings(Config config, bool defaultValue)
        {
            // The default is stored and the cache marked loaded before any file access, so a
            // missing file, a read error or a bad value still leaves a defined result and is not
            // retried on every get.
            askBeforeOperations = defaultValue;
            loaded = true;
            string path = PathConfig.GetPlayerPhoneSettingsPath();
            if (!System.IO.File.Exists(path))
            {
                return;
            }

            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(path);
                bool result;
                // A missing root or attribute yields null, which TryParse rejects, so the default
                // set above is kept; bool.TryParse accepts "true" and "false" in any letter case.
                if (bool.TryParse(xmlDocument.DocumentElement?.Attributes?[StringTable.bpy()]?.Value, out result))
                {
                    askBeforeOperations = result;
                }
            }
            catch (Exception ex)
            {
                // Malformed XML or an IO error ends up here, and the value stays at the default.
                DebugUtils.Log(config, StringTable.bpZ() + ex.Message);
            }
        }

        private static void SaveSettings(Config config)
        {
            string path = PathConfig.GetPlayerPhoneSettingsPath();
            // The temporary file sits next to the real one, so the later replace or move stays
            // within one directory.
            string tempPath = path + StringTable.ahe();
            try
            {
                // UTF-8 is written without a byte order mark.
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
                };
                using (XmlWriter writer = XmlWriter.Create(tempPath, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement(StringTable.bpz());
                    writer.WriteAttributeString(StringTable.bpy(), askBeforeOperations ? StringTable.adV() : StringTable.aGT());
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                // File.Replace needs the destination to exist, so the two cases are handled
                // separately.
                if (System.IO.File.Exists(path))
                {
                    // Swaps the new file in and keeps the previous contents under a backup path.
                    System.IO.File.Replace(tempPath, path, path + StringTable.bpU());
                }
                else
                {
                    System.IO.File.Move(tempPath, path);
                }
            }
            catch (Exception ex)
            {
                DebugUtils.Log(config, StringTable.bQA() + ex.Message);
                // Removes a leftover temporary file so a failed save does not leave it beside the
                // settings file.
                if (System.IO.File.Exists(tempPath))
                {
                    System.IO.File.Delete(tempPath);
                }
            }
        }
    }
}
