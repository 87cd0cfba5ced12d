/*
 * Keeps the finished runs in a JSON results file and stores each local run's combat details in a
 * separate gzip file named by its Id. Runs can be read from a whole game log through RaceEngine,
 * imported from an exported packet, or added directly. Import replays each run's evidence through
 * a fresh engine and accepts it only if the rebuilt run matches the stored fields. Export writes a
 * packet of v2 runs without combat details.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Web.Script.Serialization;

namespace IAmLegend
{
    public sealed class RunStore
    {
        public StoreData Data { get; private set; }
        private readonly string filename;
        private readonly string reports;
        private string? cachedId;
        private CombatStats? cachedCombat;
        public RunStore(string directory)
        {
            System.IO.Directory.CreateDirectory(directory);
            filename = Path.Combine(directory, "results.json");
            reports = Path.Combine(directory, "combat");
            System.IO.Directory.CreateDirectory(reports);
            // A missing results file gives an empty store.
            Data = File.Exists(filename) ? Json().Deserialize<StoreData>(File.ReadAllText(filename)) : new StoreData();
            // A file that fails these checks is left untouched and loading stops with an error.
            if (Data == null || (Data.Schema != 1 && Data.Schema != 2) || Data.Runs == null)
                throw new InvalidDataException("This results file uses an unsupported format. Your original file has been preserved.");
            // A schema 1 file is copied once to a .pre-v2 backup and then upgraded in memory; it
            // is only written back by Save.
            if (Data.Schema == 1) { if (!File.Exists(filename + ".pre-v2")) File.Copy(filename, filename + ".pre-v2"); Data.Schema = 2; }
            if (Data.Benchmarks == null) Data.Benchmarks = new Dictionary<string, int>();
        }
        public static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 33554432, RecursionLimit = 64 };
        }
        public void Save()
        {
            // Writes to a temporary file first and then swaps it in, keeping the previous file as
            // .bak.
            var temporary = filename + ".tmp"; File.WriteAllText(temporary, Json().Serialize(Data), new UTF8Encoding(false));
            if (File.Exists(filename)) File.Replace(temporary, filename, filename + ".bak"); else File.Move(temporary, filename);
        }
        public bool Add(Run run)
        {
            var existing = Data.Runs.FirstOrDefault(r => r.Id == run.Id);
            // An imported run whose Id already exists is rejected unless the stored run was also
            // imported with the same declared level and solo flag, and the new evidence extends
            // the old: 10 stored lines and 12 new lines whose first 10 are identical pass. Local
            // runs replace an existing entry without these checks.
            if (existing != null && run.Origin == "Imported result" && (existing.Origin != "Imported result" || run.DeclaredLevel != existing.DeclaredLevel || run.SoloDeclared != existing.SoloDeclared || existing.Evidence == null || run.Evidence == null || run.Evidence.Count <= existing.Evidence.Count || !run.Evidence.Take(existing.Evidence.Count).SequenceEqual(existing.Evidence)))
                return false;
            // The Id is also used as a file name below.
            if (!Regex.IsMatch(run.Id ?? "", "^[0-9a-f]{64}$")) throw new InvalidDataException("Invalid result identifier.");
            // Combat details of local runs move into their own compressed file and are cleared
            // from the run before it is stored.
            if (run.Combat != null && run.Origin != "Imported result")
            {
                var path = Path.Combine(reports, run.Id + ".json.gz"), temporary = path + ".tmp";
                using (var file = File.Create(temporary))
                using (var gzip = new GZipStream(file, CompressionMode.Compress))
                using (var writer = new StreamWriter(gzip, new UTF8Encoding(false))) writer.Write(Json().Serialize(run.Combat));
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
                run.Combat = null;
            }
            // Clears the one-entry cache so LoadCombat rereads a file that may have been replaced.
            cachedId = null; cachedCombat = null;
            if (existing != null) Data.Runs.Remove(existing);
            Data.Runs.Add(run);
            // True only for a new Id; a replacement returns false.
            return existing == null;
        }
        public CombatStats? LoadCombat(Run run)
        {
            if (run.Combat != null) return run.Combat;
            // Only the last run looked up is cached, including a missing file cached as null.
            if (run.Id == cachedId) return cachedCombat;
            if (!Regex.IsMatch(run.Id ?? "", "^[0-9a-f]{64}$")) throw new InvalidDataException("Invalid result identifier.");
            var path = Path.Combine(reports, run.Id + ".json.gz"); cachedCombat = null; cachedId = run.Id;
            if (File.Exists(path))
            {
                using (var file = File.OpenRead(path))
                using (var gzip = new GZipStream(file, CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip)) cachedCombat = Json().Deserialize<CombatStats>(reader.ReadToEnd());
            }
            return cachedCombat;
        }
        /// <summary>
        /// Replays the whole log from the start and returns only completed runs; the last run's
        /// reward loot reflects the end of the file.
        /// </summary>
        public static List<Run> ReadLog(string path, bool solo, int level = 50, Func<string?, int, int>? benchmarkProvider = null)
        {
            string? player, server;
            RaceEngine.Identity(path, out player, out server);
            var engine = new RaceEngine(player, server, solo, level, benchmarkProvider);
            var runs = new List<Run>();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.GetEncoding(1252), true))
            {
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    var result = engine.Feed(line); if (result != null) runs.Add(result);
                }
            }
            return runs;
        }
        public static void Export(string path, IEnumerable<Run> runs)
        {
            // Runs with other rule versions are left out, and the serialize and deserialize round
            // trip gives copies, so clearing Combat does not touch the caller's runs.
            var copy = Json().Deserialize<List<Run>>(Json().Serialize(runs.Where(r => r.RuleVersion == "legend-rating-v2").ToList()));
            if (copy.Count == 0) throw new InvalidDataException("These are legacy time-only results. Reimport the original log to calculate motes, coin and Legend Ratings.");
            foreach (var run in copy) run.Combat = null;
            File.WriteAllText(path, Json().Serialize(new Packet
            {
                Schema = 1,
                Rules = "legend-rating-v2",
                Runs = copy,
            }), new UTF8Encoding(false));
        }
        public static List<Run> ReadPacket(string path)
        {
            if (new FileInfo(path).Length > 33554432) throw new InvalidDataException("Result files must be under 32 MB.");
            var packet = Json().Deserialize<Packet>(File.ReadAllText(path));
            // A packet may hold at most 5000 runs.
            if (packet == null || packet.Schema != 1 || packet.Rules != "legend-rating-v2" || packet.Runs == null || packet.Runs.Count > 5000) throw new InvalidDataException("This file does not use Legend Rating v2. For older results, reimport the original game log in v0.2.0 or later.");
            var runs = new List<Run>();
            foreach (var source in packet.Runs)
            {
                if (source == null || string.IsNullOrWhiteSpace(source.Player) || string.IsNullOrWhiteSpace(source.Server) || source.Evidence == null || source.Evidence.Count > 20000) throw new InvalidDataException("A result is missing its log evidence.");
                if (source.DeclaredLevel < 1 || source.DeclaredLevel > 50) throw new InvalidDataException("Declared levels must be from 1 to 50.");
                if (source.BenchmarkSeconds != 0 && !Rules.ValidBenchmark(source.BenchmarkSeconds)) throw new InvalidDataException("Benchmark must be unset or between 1 minute and 24 hours.");
                // The engine uses the packet's own benchmark for every dungeon and tier, so the
                // rebuilt Id, which includes the benchmark, can match the stored one.
                var engine = new RaceEngine(source.Player, source.Server, source.SoloDeclared, source.DeclaredLevel, (d, t) => source.BenchmarkSeconds);
                Run? matched = null; int matches = 0;
                foreach (var line in source.Evidence)
                {
                    if (line == null || line.Length > 16384) throw new InvalidDataException("An evidence line is invalid.");
                    var produced = engine.Feed(line); if (produced != null) { matched = produced; matches++; }
                }
                // Exactly one run must come out of the evidence. Its identity, timing, deaths,
                // level, difficulty, dungeon, loot and closed state must all equal the stored
                // values, and a single mismatch rejects the whole file.
                if (matches != 1 || matched.Id != source.Id || matched.Started != source.Started || matched.Finished != source.Finished || matched.ElapsedSeconds != source.ElapsedSeconds || matched.Deaths != source.Deaths || matched.Level != source.Level || matched.LevelBonusSeconds != source.LevelBonusSeconds || matched.Difficulty != source.Difficulty || matched.Dungeon != source.Dungeon || source.RuleVersion != "legend-rating-v2" || !matched.Loot.SameAs(source.Loot) || matched.LootClosed != source.LootClosed)
                    throw new InvalidDataException("A result does not match its timing and loot evidence. No results were imported.");
                // A stored Issue overrides the rebuilt one; an empty stored Issue keeps whatever
                // the replay found.
                if (!string.IsNullOrEmpty(source.Issue)) matched.Issue = source.Issue;
                matched.Origin = "Imported result"; matched.Combat = null; runs.Add(matched);
            }
            return runs;
        }
    }
}
