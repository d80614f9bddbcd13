/*
 * Ties this mod's side files to the world save by storing each component's last saved revision as
 * a prefixed global key in the world. While ZoneSystem.Load runs, intercepted GlobalKeyAdd calls
 * collect those keys per component instead of adding them. Open builds a SaveFileCheckpoint from
 * the collected revision with a callback that registers the verified checkpoint and records newer
 * revisions. PrepareSave writes the revisions back as global keys. Both tables are keyed weakly by
 * ZoneSystem instance and cleared at each load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace DvergrQuartermaster;

internal static class WorldSaveCheckpoint
{
    internal const string Vault = "vault";
    internal const string Workshop = "workshop";
    private const string KeyPrefix = "solrenia.dvergrquartermaster.checkpoint.";
    /// <summary>
    /// Weak keys let both tables drop their entries when the ZoneSystem instance is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ZoneSystem, Dictionary<string, string>> Revisions = new();
    private static readonly ConditionalWeakTable<ZoneSystem, Dictionary<string, SaveFileCheckpoint>> Verified = new();
    /// <summary>
    /// Set only while ZoneSystem.Load runs. Prefixed keys seen at other times are swallowed but not
    /// recorded.
    /// </summary>
    private static ZoneSystem loadingWorld;

    /// <summary>
    /// World 42 maps to "42.workshop.bin" for Workshop and "42.bin" for any other component, in a
    /// DvergrQuartermaster folder under the local save path.
    /// </summary>
    internal static string PathFor(long world, string component) => Path.Combine(Utils.GetSaveDataPath(
        FileHelpers.FileSource.Local), "DvergrQuartermaster", world + (component == Workshop ? ".workshop.bin" : ".bin"));
    internal static SaveRevision Current(string component)
    {
        return GetVerified(component)?.Current ?? default;
    }

    private static SaveFileCheckpoint GetVerified(string component)
    {
        return Verified.TryGetValue(ZoneSystem.instance, out Dictionary<string, SaveFileCheckpoint> map) && map.TryGetValue(component, out SaveFileCheckpoint checkpoint) ? checkpoint : null;
    }

    /// <summary>
    /// If the component has a verified checkpoint, checks that its history contains the expected
    /// revision. Otherwise it opens the file and reads it against that revision, disposing the
    /// stream at once.
    /// </summary>
    internal static void CheckCharacter(long world, string component, SaveRevision expected)
    {
        SaveFileCheckpoint checkpoint = GetVerified(component);
        if (checkpoint != null) { if (!checkpoint.Contains(expected)) throw new InvalidDataException("The " + component + " history does not contain the character's last transaction."); return; }
        using var _ = Open(PathFor(world, component), component).OpenRead(expected);
    }

    internal static SaveFileCheckpoint Open(string path, string component)
    {
        ZoneSystem zone = ZoneSystem.instance;
        Dictionary<string, string> revisions = Revisions.GetOrCreateValue(zone);
        SaveRevision revision = default;
        // A component with no key starts from the default revision. A key that is present must
        // parse, with a nonzero number and a digest other than "-".
        if (revisions.TryGetValue(component, out string value) && !(SaveRevision.TryParse(value, false, out revision) && revision.Number != 0 && revision.Digest != "-"))
            throw new InvalidDataException("The native world contains an invalid " + component + " checkpoint.");
        SaveFileCheckpoint checkpoint = null;
        // checkpoint is declared first so the callback can capture it. The callback marks the
        // checkpoint verified and stores only positive revision numbers for the next save.
        checkpoint = new(path, component, revision, value => { Verified.GetOrCreateValue(zone)[component] = checkpoint; if (value.Number > 0) revisions[component] = value.ToString(); });
        return checkpoint;
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PrepareSave))]
    private static class RecordRevisions
    {
        private static void Postfix(ZoneSystem __instance, HashSet<string> ___m_tempGlobalKeysSaveClone)
        {
            if (!Revisions.TryGetValue(__instance, out Dictionary<string, string> map)) return;
            // Each key is the prefix, the component, a space and the revision text.
            foreach (KeyValuePair<string, string> entry in map) ___m_tempGlobalKeysSaveClone.Add(KeyPrefix + entry.Key + " " + entry.Value);
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Load))]
    private static class LoadRevisions
    {
        private static void Prefix(ZoneSystem __instance)
        {
            Revisions.Remove(__instance);
            Verified.Remove(__instance);
            loadingWorld = __instance;
        }

        /// <summary>
        /// Clears loadingWorld even when Load throws, and returns the exception unchanged so it
        /// still propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            loadingWorld = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GlobalKeyAdd))]
    private static class ReadRevision
    {
        /// <summary>
        /// Returning false keeps every prefixed key out of the world's global keys, whether or not
        /// a load is running.
        /// </summary>
        private static bool Prefix(ZoneSystem __instance, string keyStr)
        {
            if (!keyStr.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase)) return true;
            if (__instance == loadingWorld)
            {
                int separator = keyStr.IndexOf(' ');
                // The component is the text between the prefix and the first space, lowercased.
                // Without a space, the whole remainder is the component and the value is empty.
                string component = (separator < 0 ? keyStr[KeyPrefix.Length..] : keyStr[KeyPrefix.Length..separator]).ToLowerInvariant();
                if (component is Vault or "market" or Workshop)
                {
                    Dictionary<string, string> map = Revisions.GetOrCreateValue(__instance);
                    string value = separator < 0 ? "" : keyStr[(separator + 1)..].ToUpperInvariant();
                    // Two different values for one component collapse to an empty value, so
                    // neither is trusted.
                    if (map.TryGetValue(component, out string prior) && prior != value) value = "";
                    map[component] = value;
                }
            }
            return false;
        }
    }
}
