/*
 * Gives each server id a stable wave and glint color pair from a fixed table. Ids are deduplicated
 * and sorted, preset ids take their own slots first, and each other id is hashed to a starting
 * slot. From there it moves forward to the least-used slot, so colors stay spread out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace VpnClient;

/// Стабильная палитра для национального флага сервера. Назначение считается по
/// фиксированному алфавиту id, поэтому подключение и перепинг не меняют расцветку групп.
public static class GarvebexServerPalettes
{
    public readonly record struct Palette(Color Wave, Color Glint);

    private static readonly Palette[] Colors = [
        Pair(0x20d5a5, 0xa0ffe0), Pair(0xff9c2e, 0xffdf75), Pair(0x27c96c, 0xd8ff78),
        Pair(0x3585ff, 0xa6edff), Pair(0x784bff, 0xd3a6ff), Pair(0xff3154, 0xff9a9d),
        Pair(0x16b8da, 0x89f7ff), Pair(0xef49b1, 0xffc3e7), Pair(0xec622e, 0xffb696),
        Pair(0xa7d32c, 0xefffa1), Pair(0x484bea, 0xa5aaff), Pair(0xb162e8, 0xead1ff),
        Pair(0xdcbb33, 0xfff0a3), Pair(0xd5497b, 0xffc1d2), Pair(0x768ff0, 0xd1deff),
        Pair(0x369b66, 0xc7e8a2), Pair(0xfa7f79, 0xffe0bb), Pair(0x277fa1, 0xa8eff4),
        Pair(0x9f46ac, 0xf0a4eb), Pair(0x8dbe68, 0xddf6c2)
    ];
    private static readonly Dictionary<string, int> Fixed = new(StringComparer.Ordinal) {
        ["nl"] = 0, ["de"] = 1, ["pl"] = 2, ["fi"] = 3
    };

    public static IReadOnlyDictionary<string, Palette> Assign(IEnumerable<string> ids) {
        // Distinct stops Dictionary.Add in Take from throwing on a repeated id, and the ordinal
        // sort makes the result independent of input order.
        var keys = ids.Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        var usage = new int[Colors.Length];
        var result = new Dictionary<string, Palette>(StringComparer.Ordinal);
        void Take(string id, int index) { result.Add(id, Colors[index]); usage[index]++; }
        foreach (var id in keys) if (Fixed.TryGetValue(id, out var index)) Take(id, index);
        foreach (var id in keys) {
            if (result.ContainsKey(id)) continue;
            unchecked {
                uint hash = 2166136261;
                foreach (var rune in id.EnumerateRunes()) hash = (hash ^ (uint)rune.Value) * 16777619;
                // The FNV-1a hash picks the starting slot. If that slot is above the minimum
                // usage, the search steps forward, wrapping around, to the next slot with the
                // minimum usage.
                int index = (int)(hash % (uint)Colors.Length), least = usage.Min();
                while (usage[index] != least) index = (index + 1) % Colors.Length;
                Take(id, index);
            }
        }
        return result;
    }

    private static Palette Pair(int wave, int glint) => new(Rgb(wave), Rgb(glint));
    /// <summary>
    /// Splits 0xRRGGBB into its three bytes, and each byte cast drops the higher bits.
    /// </summary>
    private static Color Rgb(int value) => Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
}
