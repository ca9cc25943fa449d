/*
 * Rewrites the BepInEx config file after every save to drop some sections, keys and generated
 * comment lines, and to put the remaining sections in a fixed order. Initialize hooks
 * SettingChanged and rewrites the file once right away. Save lets the ConfigFile write itself,
 * reads the lines back grouped under their section headers while filtering, and then writes the
 * chosen sections out again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace WispShovel.Valheim
{
    internal static class ConfigLayout
    {
        internal static void Initialize(ConfigFile file)
        {
            file.SettingChanged += (sender, args) => Save(file);
            Save(file);
        }

        private static void Save(ConfigFile file)
        {
            try
            {
                file.Save();
                var sections = new Dictionary<string, List<string>>();
                var current = "";
                // Lines before the first header belong to the empty section name, and the filter
                // below drops them.
                foreach (var original in File.ReadAllLines(file.ConfigFilePath))
                {
                    var line = original.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        current = line.Substring(1, line.Length - 2);
                        // A repeated header merges its lines into the list of the first one.
                        if (!sections.ContainsKey(current)) sections.Add(current, new List<string>());
                        continue;
                    }
                    if (current == "" || current == "Recipe" || current == "Durability" || current == "Dig" ||
                        line.StartsWith("# Setting type:") || line.StartsWith("# Acceptable values:")) continue;
                    // Applies only inside General, so the same default line in other sections is
                    // kept.
                    if (current == "General" && line == "# Default value: false") continue;
                    if (line.StartsWith("DurableActionSaves =") || line.StartsWith("ActionCooldown =") ||
                        line.StartsWith("Height =") || line.StartsWith("MinHeight =") || line.StartsWith("MaxHeight =") ||
                        line.Contains("Save the character and world for every action")) continue;
                    // The untrimmed line is stored, so indentation survives the rewrite.
                    sections[current].Add(original);
                }
                var builder = new StringBuilder();
                // Any section not named in this array is left out of the rewritten file entirely.
                foreach (var name in new[] { "General", "Area", "Controls", "Raise", "Visual" })
                    if (sections.TryGetValue(name, out var lines))
                    {
                        builder.Append('[').Append(name).AppendLine("]");
                        foreach (var line in lines) builder.AppendLine(line);
                        builder.AppendLine();
                    }
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(file.ConfigFilePath, builder.ToString(), new UTF8Encoding(false));
            }
            catch (Exception exception)
            {
                // Errors are logged and not rethrown, so a failed rewrite never breaks the setting
                // change that triggered it.
                Debug.LogError("WispShovel: could not save configuration: " + exception);
            }
        }
    }
}
