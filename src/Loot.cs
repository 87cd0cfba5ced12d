/*
 * Plain data holders: one parsed loot event, the contents of the saved results file, and the
 * packet written when runs are exported.
 */
using System.Collections.Generic;

namespace IAmLegend
{
    public sealed class LootEvent
    {
        public string? Kind, Source, MoteType; public int Quantity; public long Copper;
    }
    public sealed class StoreData
    {
        public int Schema { get; set; }
        public string LogPath { get; set; }
        public bool SoloDeclared { get; set; }
        public int Level { get; set; }
        public List<Run>? Runs { get; set; }
        public Dictionary<string, int>? Benchmarks { get; set; }
        /// <summary>
        /// A new store starts at schema 2 with no runs, no benchmarks, no log path and level 50.
        /// </summary>
        public StoreData() { Schema = 2; Runs = new List<Run>(); LogPath = ""; Level = 50; Benchmarks = new Dictionary<string, int>(); }
        public int Benchmark(string dungeon, int tier)
        {
            int value;
            // A benchmark saved under the Rules key for this dungeon and tier overrides the rule
            // default; a missing key or a null dictionary falls back to the default.
            return Benchmarks != null && Benchmarks.TryGetValue(Rules.BenchmarkKey(dungeon, tier), out value) ? value : Rules.DefaultBenchmark(dungeon, tier);
        }
    }
    public sealed class Packet
    {
        public int Schema { get; set; }
        public string Rules { get; set; }
        public List<Run>? Runs { get; set; }
    }
}
