/*
 * Keeps the per-world portal naming state: a running highest number for each biome and a list of
 * records mapping an id to a biome, number and label, all held in plain serializable fields.
 * Observe only ever raises a biome's counter, Next moves it past every number seen, and Assign
 * reuses an existing record or creates one. Static helpers build default labels such as "Atlas-007
 * (Meadows)", strip labels to safe text, and match search queries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace SolreTec.PortalAtlas {
    [Serializable]
    public sealed class AtlasWorldData {
        public int version = 1;
        public List<BiomeCounter> counters = new List<BiomeCounter>();
        public List<AtlasName> names = new List<AtlasName>();

        /// <summary>
        /// Creates the biome's counter the first time the biome is seen. The counter never
        /// decreases, so observing a lower or zero number leaves it unchanged.
        /// </summary>
        public void Observe(string biome, int number) {
            var counter = counters.FirstOrDefault(c => c.biome == biome);
            if (counter == null) {
                counter = new BiomeCounter { biome = biome };
                counters.Add(counter);
            }
            counter.last = Math.Max(counter.last, number);
        }

        /// <summary>
        /// Observing 0 first makes sure a counter exists. For example, a last value of 4 returns 5.
        /// Because of checked, reaching int.MaxValue throws instead of wrapping.
        /// </summary>
        public int Next(string biome) {
            Observe(biome, 0);
            var counter = counters.First(c => c.biome == biome);
            counter.last = checked(counter.last + 1);
            return counter.last;
        }

        public AtlasName Find(string id) => names.FirstOrDefault(n => n.id == id);

        public AtlasName Assign(string id, string biome, int savedNumber, string savedName) {
            var existing = Find(id);
            if (existing != null) {
                Observe(existing.biome, existing.number);
                return existing;
            }
            // A positive saved number is kept; otherwise the next counter value is taken. Observe
            // then lifts the counter to at least the number used.
            var number = savedNumber > 0 ? savedNumber : Next(biome);
            Observe(biome, number);
            existing = new AtlasName { id = id, biome = biome, number = number, label = Clean(savedName) };
            names.Add(existing);
            return existing;
        }

        public static string DefaultName(string biome, int number) =>
            WithBiome("Atlas-" + number.ToString("D3", CultureInfo.InvariantCulture), biome);
        public static string WithBiome(string name, string biome) {
            var suffix = " (" + biome + ")";
            return (name ?? "").EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                ? name : name + suffix;
        }
        /// <summary>
        /// Drops control characters and angle brackets, keeps the first 48 remaining characters,
        /// then trims, so the result can be shorter than 48.
        /// </summary>
        public static string Clean(string value) => string.IsNullOrEmpty(value) ? "" : new string(value.Where(c => !char.IsControl(c) && c != '<' && c != '>').Take(48).ToArray()).Trim();
        public static bool Search(string label, string biome, string query) =>
            string.IsNullOrWhiteSpace(query) || (label + " " + biome).IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    [Serializable]
    public sealed class BiomeCounter {
        public string biome = "";
        public int last;
    }

    [Serializable]
    public sealed class AtlasName {
        public string id = "";
        public string biome = "";
        public int number;
        public string label = "";
        public string Display => string.IsNullOrEmpty(label) ? AtlasWorldData.DefaultName(biome, number) : label;
    }
}
