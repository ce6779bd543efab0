/*
 * Scans the plugins directory for DLLs, creates each concrete ICustomState type with its
 * parameterless constructor, and stores it under its ActionName in one shared static registry.
 * LoadPlugins must run before TryGetPlugin or Count report anything, and each call clears and
 * rebuilds the registry. A failing DLL or type is logged and skipped, so the rest still load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using InteractV.Plugin;
using InteractV.Configuration;
using InteractV.Helpers;

namespace InteractV.Runtime
{
    /// <summary>
    /// Busca y carga dinámicamente todas las DLLs en la carpeta 'plugins'
    /// </summary>
    public static class PluginLoader
    {
        /// <summary>
        /// Case-insensitive keys, so lookups match regardless of the caller's casing even though
        /// names are stored upper-cased.
        /// </summary>
        private static Dictionary<string, ICustomState> loadedPlugins = new Dictionary<string, ICustomState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Escanea, levanta y registra todos los plugins encontrados.
        /// </summary>
        public static void LoadPlugins()
        {
            loadedPlugins.Clear();
            string pluginDir = PathConfig.GetPluginsDirectory();

            if (!Directory.Exists(pluginDir))
            {
                // If the folder cannot be created, loading stops and the registry stays empty.
                try { Directory.CreateDirectory(pluginDir); } catch { return; }
            }

            var dlls = Directory.GetFiles(pluginDir, "*.dll");
            foreach (var dllPath in dlls)
            {
                try
                {
                    var assembly = Assembly.LoadFrom(dllPath);
                    // A DLL whose types cannot all be loaded throws here, and the outer catch
                    // skips the whole file.
                    var types = assembly.GetTypes().Where(t =>
                        typeof(ICustomState).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);

                    foreach (var type in types)
                    {
                        try
                        {
                            // Types without a public parameterless constructor throw here and are
                            // only logged.
                            var instance = (ICustomState)Activator.CreateInstance(type);
                            if (instance != null && !string.IsNullOrEmpty(instance.ActionName))
                            {
                                string name = instance.ActionName.ToUpperInvariant();
                                // A duplicate ActionName, say two plugins both named "Loot",
                                // leaves whichever was found last.
                                loadedPlugins[name] = instance;
                                DebugUtils.Log(null, $"PluginLoader: Plugin '{name}' registrado exitosamente desde {Path.GetFileName(dllPath)}");
                            }
                        }
                        catch (Exception ex)
                        {
                            DebugUtils.Log(null, $"PluginLoader: Error instanciando clase '{type.Name}' en {Path.GetFileName(dllPath)}: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    DebugUtils.Log(null, $"PluginLoader: No se pudo cargar la DLL '{Path.GetFileName(dllPath)}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Intenta obtener un plugin registrado para una acción específica.
        /// </summary>
        public static bool TryGetPlugin(string actionName, out ICustomState plugin)
        {
            // Guards the dictionary lookup, which would throw on a null key.
            if (string.IsNullOrEmpty(actionName))
            {
                plugin = null;
                return false;
            }
            return loadedPlugins.TryGetValue(actionName, out plugin);
        }

        /// <summary>
        /// Cantidad de plugins cargados.
        /// </summary>
        public static int Count => loadedPlugins.Count;
    }
}
