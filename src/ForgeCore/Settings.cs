using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
namespace ForgeCore {
    /// <summary>
    /// Mod settings. Every consumer's keys live in one BepInEx file per mod ID, each mod's own
    /// <c>BepInEx/config/&lt;mod-id&gt;.cfg</c>. Consumers supply their ID; nothing here needs a
    /// consumer-specific plugin base.
    /// </summary>
    public static class Settings {
        /// <summary>
        /// Mod IDs are matched exactly. Adopt, For and Bind share this map under its lock.
        /// </summary>
        static readonly Dictionary<string, ConfigFile> Files = new(StringComparer.Ordinal);

        /// <summary>
        /// Use the mod's own configuration file object for its settings. The supplied object must
        /// already have the mod's path, and no other file may be open for the mod.
        /// </summary>
        public static void Adopt(string modId, ConfigFile pluginConfig) {
            if (pluginConfig == null) throw new ArgumentNullException(nameof(pluginConfig));
            // Rejects a blank ID or one with file-name-invalid characters before anything is
            // stored.
            var expected = Path.GetFullPath(PathOf(modId));
            // Full paths compared ignoring case, so a relative or differently cased path to the
            // same file passes.
            if (!string.Equals(Path.GetFullPath(pluginConfig.ConfigFilePath), expected, StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException($"The configuration file of {modId} must be {expected}.", nameof(pluginConfig));
            }
            lock (Files) {
                // Adopting the same object again is allowed. Any other object throws, including
                // one already opened by For, so Adopt must come before the first For or Bind of
                // that mod.
                if (Files.TryGetValue(modId, out var existing) && existing != pluginConfig) {
                    throw new InvalidOperationException($"The configuration file of {modId} is already open.");
                }
                Files[modId] = pluginConfig;
            }
        }

        /// <summary>The mod's configuration file, opened and kept on first use and thereafter.</summary>
        public static ConfigFile For(string modId) {
            var path = PathOf(modId);
            lock (Files) {
                if (!Files.TryGetValue(modId, out var file)) {
                    // The new file is kept for the rest of the process. True writes it to disk on
                    // opening.
                    Files[modId] = file = new ConfigFile(path, true);
                }
                return file;
            }
        }

        static string PathOf(string modId) {
            if (string.IsNullOrWhiteSpace(modId) || modId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                throw new ArgumentException("A mod ID is a plugin GUID usable as a file name.", nameof(modId));
            }
            return Path.Combine(Paths.ConfigPath, modId + ".cfg");
        }

        /// <summary>
        /// Bind a setting in the mod's file. When given, <paramref name="changed"/> hears each new value;
        /// a failing handler is logged.
        /// </summary>
        public static ConfigEntry<T> Bind<T>(
            string modId,
            string section,
            string key,
            T value,
            string description,
            Action<T> changed = null) {
            var entry = For(modId).Bind(section, key, value, description);
            if (changed != null) {
                entry.SettingChanged += (_, _) => {
                    try {
                        // Reads the entry's value when the event fires rather than taking it from
                        // the event arguments.
                        changed(entry.Value);
                    } catch (Exception error) {
                        Log.For(modId).Error("core-setting-change-handler-failed", $"Setting {section}/{key} change handler failed: {error}");
                    }
                };
            }
            return entry;
        }

        /// <summary>
        /// Bind a set of settings as one change: the file is written once afterwards rather than after
        /// each. For code that rebuilds something from its many bindings.
        /// </summary>
        public static void Batch(string modId, Action<ConfigFile> bind) {
            ArgumentNullException.ThrowIfNull(bind);
            var file = For(modId);
            // Remembered and restored in finally, so a throwing bind does not leave saving
            // switched off.
            var saveEach = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try {
                bind(file);
            } finally {
                file.SaveOnConfigSet = saveEach;
            }
            // Saves once, only when saving was on and bind returned. A throw skips the save.
            if (saveEach) file.Save();
        }
    }
}
