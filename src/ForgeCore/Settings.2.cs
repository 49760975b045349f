using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace ForgeCore;

/// <summary>All mods' configuration, one file per ID.</summary>
public static class Settings
{
	/// <summary>
	/// Takes a mod's own BepInEx plugin configuration as that mod's settings file.
	/// </summary>
	/// <exception cref="ArgumentNullException">The configuration is null.</exception>
	/// <exception cref="ArgumentException">The mod ID is not a configuration file name, or the
	/// configuration is not at the mod's file.</exception>
	/// <exception cref="InvalidOperationException">Another file for the mod was already opened,
	/// for example through For.</exception>
	public static void Adopt (string modId, ConfigFile pluginConfig)
	{
		if (pluginConfig is null)
		{
			throw new ArgumentNullException(nameof(pluginConfig));
		}

		// A plugin's configuration is accepted only at the same path For would open, compared
		// without case.
		string expected = Path.GetFullPath(PathOf(modId));
		if (!string.Equals(Path.GetFullPath(pluginConfig.ConfigFilePath), expected, System.StringComparison.OrdinalIgnoreCase))
		{
			throw new System.ArgumentException("The configuration file of " + modId + " must be " + expected + ".",
				nameof(pluginConfig));
		}

		lock (Files)
		{
			// Adopting the same configuration twice is allowed; a different one for a mod already
			// open would split its settings across two objects.
			if (Files.TryGetValue(modId, out var existing) && !ReferenceEquals(existing, pluginConfig))
			{
				throw new System.InvalidOperationException("The configuration file of " + modId +
					" is already open.");
			}

			Files[modId] = pluginConfig;
		}
	}

	/// <summary>A mod's configuration file, created when first asked for.</summary>
	public static ConfigFile For (string modId)
	{
		string path = PathOf(modId);

		lock (Files)
		{
			if (!Files.TryGetValue(modId, out var file))
			{
				// The second argument asks BepInEx to save the file on creation.
				Files[modId] = file = new ConfigFile(path, true);
			}

			return file;
		}
	}

	static string PathOf (string modId)
	{
		// The ID becomes a file name, so empty, whitespace and characters a file name cannot hold
		// are refused.
		if (string.IsNullOrWhiteSpace(modId) || modId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
		{
			throw new System.ArgumentException("A mod ID is a plugin GUID usable as a file name.", nameof(modId));
		}

		return Path.Combine(Paths.ConfigPath, modId + ".cfg");
	}

	/// <summary>Binds a value in a mod's file. A fault in the mod's change handler is logged
	/// for that mod.</summary>
	public static ConfigEntry<T> Bind<T>(
		string modId, string section, string key, T value, string description, System.Action<T> changed = null)
	{
		var entry = For(modId).Bind(section, key, value, description);

		if (changed is not null)
		{
			entry.SettingChanged += (_, _) =>
			{
				// A faulting handler is logged under the mod's own log, so it does not break the
				// setting change for other listeners.
				try { changed(entry.Value); }
				catch (System.Exception e)
				{
					Log.For(modId).Error("core-setting-change-handler-failed",
						$"Setting {section}/{key} change handler failed: " + e);
				}
			};
		}

		return entry;
	}

	/// <summary>Binds a group of settings to one mod-specific settings file without rewriting it for every setting.</summary>
	public static void Batch(string modId, System.Action<ConfigFile> bind)
	{
		if (bind is null)
		{
			throw new System.ArgumentNullException(nameof(bind));
		}

		var file = For(modId);
		// Saving is suspended while the group binds, then restored even if the binding throws; the
		// single save happens only if saving was on before.
		bool save = file.SaveOnConfigSet;
		file.SaveOnConfigSet = false;
		try { bind(file); }
		finally
		{
			file.SaveOnConfigSet = save;
		}

		if (save)
		{
			file.Save();
		}
	}

	static readonly Dictionary<string, ConfigFile> Files = new(System.StringComparer.Ordinal);
}
