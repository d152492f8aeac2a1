/*
 * Builds the list of wearable suits from the current round's unlockables, keeping only entries
 * with a suit material. Each suit gets its list index as Id, a display name and a Key. The Key is
 * the SHA-256 hex of the trimmed, lowercased name and material name, so it stays the same when
 * indexes shift. Results are cached for one second as long as the round and unlockable count are
 * unchanged. TryResolve uses the Key to find a suit again even after its index changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SuitLocker;

internal sealed class SuitEntry
{
    public int Id;
    public string Name;
    public string Key;
}

internal static class SuitCatalog
{
    private static StartOfRound cachedRound;
    /// <summary>
    /// -1 can never equal a real count, so the first Read always builds the list.
    /// </summary>
    private static int cachedCount = -1;
    private static float refreshAt;
    private static List<SuitEntry> cached = new();

    internal static List<SuitEntry> Read()
    {
        var result = new List<SuitEntry>();
        var round = StartOfRound.Instance;
        // Returns a fresh empty list without touching the cache.
        if (!round || round.unlockablesList == null) return result;
        var unlockables = round.unlockablesList.unlockables;
        // Callers receive the cached list instance itself, not a copy.
        if (round == cachedRound && unlockables.Count == cachedCount && Time.unscaledTime < refreshAt) return cached;
        using (var hash = SHA256.Create())
            for (int id = 0; id < unlockables.Count; id++)
            {
                var unlockable = unlockables[id];
                if (unlockable == null || !unlockable.suitMaterial) continue;
                // An unlockable at index 7 with a blank name becomes "Suit 7".
                string name = string.IsNullOrWhiteSpace(unlockable.unlockableName) ? "Suit " + id : unlockable.unlockableName;
                // Stripping " (Instance)" makes a runtime material copy hash the same as its
                // source material.
                string source = name.Trim().ToLowerInvariant() + "\n" + unlockable.suitMaterial.name.Replace(" (Instance)", "").Trim().ToLowerInvariant();
                // BitConverter gives "AB-CD-..."; removing the dashes leaves 64 uppercase hex
                // characters.
                string key = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", "");
                result.Add(new SuitEntry { Id = id, Name = name, Key = key });
            }
        cachedRound = round;
        cachedCount = unlockables.Count;
        refreshAt = Time.unscaledTime + 1f;
        cached = result;
        return cached;
    }

    internal static bool TryById(int id, out SuitEntry entry) =>
        (entry = Read().FirstOrDefault(s => s.Id == id)) != null;

    internal static bool TryResolve(int hint, string key, out SuitEntry entry)
    {
        var suits = Read();
        // The id-and-key match wins; otherwise the first suit with the same key at any index is
        // used.
        entry = suits.FirstOrDefault(s => s.Id == hint && s.Key == key) ??
            suits.FirstOrDefault(s => s.Key == key);
        return entry != null;
    }
}
