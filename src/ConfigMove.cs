/*
 * Carries the settings of a 1.3 config file, one section per piece, into the keys of "1 - Pieces".
 * Read takes the file's values before anything is bound; Apply sets each new entry from its old
 * value, once: a new key the file already holds is never overwritten.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using System.IO;

namespace EvlaLio;

internal static class ConfigMove
{
    /// <summary>The values the file holds, keyed "Section|Key"; empty when there is no file.</summary>
    internal static Dictionary<string, string> Read(string path)
    {
        var values = new Dictionary<string, string>();
        if (!File.Exists(path)) return values;
        string section = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int equals = line.IndexOf('=');
            if (line.StartsWith("#") || equals <= 0) continue;
            values[section + "|" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }
        return values;
    }

    /// <summary>
    /// Sets each entry from its old key's text through the entry's own parsing, so its range clamps
    /// it, unless the file held the entry's own key already. Saves once when anything moved.
    /// </summary>
    internal static void Apply(ConfigFile config, Dictionary<string, string> carried, Dictionary<string, ConfigEntryBase> moves)
    {
        bool moved = false;
        foreach (var move in moves)
        {
            var own = move.Value.Definition.Section + "|" + move.Value.Definition.Key;
            if (!carried.TryGetValue(move.Key, out var old) || carried.ContainsKey(own)) continue;
            move.Value.SetSerializedValue(old);
            moved = true;
        }
        if (moved) config.Save();
    }
}
