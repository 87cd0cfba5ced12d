/*
 * Runs one command-line job of the crawl timer against a results store kept in the user's
 * application-data folder. Main checks the command and its argument count against Arguments and
 * parses any trailing declaration or benchmark numbers. It then opens the RunStore and, for a
 * four-argument watch or read, saves solo or group and the level before dispatching. Each branch
 * reads or changes store.Data and calls Save itself after a change. Exit code 2 means a usage
 * error, 1 a refused input or failed load, and 0 success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace IAmLegend {
    /// <summary>
    /// The start: one command a job, each joining the program's own classes.
    /// </summary>
    public static class Program {
        /// <summary>
        /// Printed with exit code 2 whenever the command is unknown or its argument count does not
        /// fit Arguments.
        /// </summary>
        const string Usage = "Usage: CrawlTimer <command>\n"
            + "  watch [<eqlog_Character_Server.txt> <solo|group> <level>]\n"
            + "  read <eqlog_Character_Server.txt> <solo|group> <level>\n"
            + "  board\n"
            + "  benchmark <dungeon> <tier> <seconds>\n"
            + "  export <file>\n"
            + "  import <file>\n"
            + "  card <id> <file.jpg>\n"
            + "  combat <id>";
        /// <summary>
        /// Maps each command to the number of arguments after it; watch is listed with none, but
        /// Main also accepts it with the same three that read takes.
        /// </summary>
        static readonly Dictionary<string, int> Arguments = new Dictionary<string, int> { { "watch", 0 }, { "read", 3 }, { "board", 0 }, { "benchmark", 3 }, { "export", 1 }, { "import", 1 }, { "card", 2 }, { "combat", 1 } };

        [STAThread]
        static int Main(string[] args) {
            // With no arguments the command is empty, which matches no key, so the usage text is
            // printed.
            var command = args.Length > 0 ? args[0] : "";
            // These are set only by the TryParse calls below; with fewer than four arguments they
            // stay 0 and are not read.
            int count, level = 0, tier = 0, seconds = 0;
            // Example: read log solo 40 has four arguments, read's count of 3 plus the command, so
            // it is known; watch log solo 40 passes through the second clause, and watch with one
            // or two arguments fails.
            var known = Arguments.TryGetValue(command, out count) && (args.Length == count + 1 || command == "watch" && args.Length == 4);
            // The last two arguments are a tier and seconds, or a declaration and a level.
            var valid = args.Length < 4 || (command == "benchmark" ? int.TryParse(args[2], out tier) && int.TryParse(args[3], out seconds) : (args[2] == "solo" || args[2] == "group") && int.TryParse(args[3], out level));
            // Both checks run before the store is opened, so a bad command line never touches it.
            if (!known || !valid) {
                Console.WriteLine(Usage);
                return 2;
            }
            try {
                // The job tests find results.json and the combat folder under CrawlTimer inside
                // their own configuration folder.
                var store = new RunStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CrawlTimer"));
                // The declaration is saved before the command runs, so it is kept even when watch
                // then fails on the log name, and a later watch with no arguments reuses it.
                if (args.Length == 4 && command != "benchmark") {
                    // This check comes before any field is set, so a level of 51 leaves the stored
                    // declaration unchanged.
                    if (level < 1 || level > 50) throw new InvalidDataException("Declared levels must be from 1 to 50.");
                    // Only watch keeps the log path, made absolute so that a start from another
                    // working directory opens the same file; read is given its path each time.
                    if (command == "watch") store.Data.LogPath = Path.GetFullPath(args[1]);
                    store.Data.SoloDeclared = args[2] == "solo";
                    store.Data.Level = level;
                    store.Save();
                }
                switch (command) {
                case "watch":
                    Watch(store);
                    break;
                case "read":
                    // The store's Benchmark lookup is passed in, so each run is scored against
                    // whatever is stored for its dungeon and tier when it is read, such as 1800
                    // after a benchmark command.
                    var runs = RunStore.ReadLog(args[1], store.Data.SoloDeclared, store.Data.Level, store.Data.Benchmark);
                    // Count enumerates once and calls Add for every run; Add returns true only for
                    // a new result, so reading the same log again reports 0 new.
                    var added = runs.Count(run => store.Add(run));
                    store.Save();
                    foreach (var run in runs) Console.WriteLine(Line(run));
                    Console.WriteLine("{0} runs read, {1} new.", runs.Count, added);
                    break;
                case "board":
                    Board(store);
                    break;
                case "benchmark":
                    // The check runs before saving, so a 59-second benchmark exits with 1 and
                    // leaves Benchmarks empty.
                    if (!Rules.ValidBenchmark(seconds)) {
                        Console.WriteLine("The benchmark must be between 1 minute and 24 hours.");
                        return 1;
                    }
                    // Stored runs are not rescored: those scored against the old value show as
                    // Different benchmark on the board and leave the ranking.
                    store.Data.Benchmarks[Rules.BenchmarkKey(args[1], tier)] = seconds;
                    store.Save();
                    Console.WriteLine("Benchmark for {0} D{1} set to {2}.", args[1], tier, Rules.Time(seconds));
                    break;
                case "export":
                    RunStore.Export(args[1], store.Data.Runs);
                    // The printed count covers only runs under the current Rules.Version.
                    Console.WriteLine("{0} results exported to {1}.", store.Data.Runs.Count(run => run.RuleVersion == Rules.Version), args[1]);
                    break;
                case "import":
                    // ReadPacket replays each result from its evidence and throws
                    // InvalidDataException on a mismatch, so a packet with one bad result adds
                    // nothing.
                    var verified = RunStore.ReadPacket(args[1]);
                    var imported = verified.Count(run => store.Add(run));
                    store.Save();
                    Console.WriteLine("{0} new of {1} verified results imported.", imported, verified.Count);
                    break;
                case "card":
                    // Find resolves the Id prefix first, so an unknown or ambiguous prefix fails
                    // before WPF is touched.
                    Card(args[2], Find(store, args[1]), store);
                    Console.WriteLine("Report card saved to {0}.", args[2]);
                    break;
                case "combat":
                    // For a result without a stored report, such as an imported one, LoadCombat
                    // gives null, which Combat reports.
                    Combat(store.LoadCombat(Find(store, args[1])));
                    break;
                }
                return 0;
            } catch (Exception e) when (e is InvalidDataException || e is IOException || e is TypeLoadException || e is ArgumentException || e is InvalidOperationException) {
                // Under Mono, WPF's missing assemblies surface as a TypeLoadException; the serializer refuses text that is not JSON of the expected types with the last two.
                Console.WriteLine(e.Message);
                // Only the five listed exception types reach this exit code; any other propagates
                // out of Main.
                return 1;
            }
        }

        /// <summary>
        /// Polls the log about once a second until stopped. A run that Feed returns is stored at
        /// once, and stored again while its reward totals change, until the player leaves.
        /// </summary>
        static void Watch(RunStore store) {
            // In the job tests, a log named chat.txt is refused here with a message naming the
            // eqlog_Character_Server.txt pattern, which Main prints with exit code 1.
            string player, server;
            RaceEngine.Identity(store.Data.LogPath, out player, out server);
            // The tail starts at the current end of the file, skipping a partial last line, so
            // only lines written after this point are timed.
            var tail = new LogTail(store.Data.LogPath);
            var engine = new RaceEngine(player, server, store.Data.SoloDeclared, store.Data.Level, store.Data.Benchmark);
            // These snapshots let the loop print or store only when the engine reports a change.
            var notice = engine.Notice;
            var revision = engine.Revision;
            // This holds the last stored run whose reward totals are still open.
            Run open = null;
            Console.WriteLine(notice);
            while (true) {
                foreach (var text in tail.Poll()) {
                    var run = engine.Feed(text);
                    // Feed returns a run when a crawl finishes; a revision change without a run
                    // means reward loot was added to the open run, which must then be stored
                    // again.
                    if (run == null && engine.Revision != revision) run = open;
                    // The snapshot is taken after every line, so one change is not stored twice.
                    revision = engine.Revision;
                    if (run != null) {
                        // Saving on every change matters because the loop never returns and the
                        // process ends only when it is killed.
                        store.Add(run);
                        store.Save();
                        Console.WriteLine(Line(run));
                        // Once the player leaves, LootClosed is set and later loot lines no longer
                        // reach this run.
                        open = run.LootClosed ? null : run;
                    }
                    if (engine.Notice != notice) {
                        notice = engine.Notice;
                        Console.WriteLine(notice);
                    }
                }
                // Lines written during the pause are returned by the next Poll.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// A run without Loot prints as empty totals. The 12-character Id prefix at the end is what
        /// card and combat accept.
        /// </summary>
        static string Line(Run run) {
            var loot = run.Loot ?? new LootTotals();
            // Example from the watch test: 23:45  1 deaths  level 41→42 · log  adjusted 20:22.
            return string.Join("  ", run.Dungeon, run.Bracket, run.RawTime, run.Deaths + " deaths", "level " + run.LevelLabel, "adjusted " + run.AdjustedTime,
                loot.Motes + " motes (" + loot.TypesLabel + ")", loot.Platinum.ToString("N2") + " pp", "score " + run.Score, run.Status, run.Id.Substring(0, 12));
        }

        static void Board(RunStore store) {
            // Runs are grouped by dungeon and difficulty in store order, and each block is headed
            // by the benchmark stored now, for example 40:00 for 2400 seconds.
            foreach (var group in store.Data.Runs.GroupBy(run => new { run.Dungeon, run.Difficulty })) {
                var benchmark = store.Data.Benchmark(group.Key.Dungeon, group.Key.Difficulty);
                Console.WriteLine("{0}  {1}  benchmark {2}", group.Key.Dungeon, group.First().Bracket, Rules.Time(benchmark));
                // Every row starts with a dash for its rank; MatchingBenchmark holds when the run
                // was scored against the benchmark now stored.
                var rows = group.Select(run => new BoardRow { Run = run, Rank = "—", MatchingBenchmark = run.BenchmarkSeconds == benchmark }).ToList();
                // Only eligible runs scored on the current benchmark are ranked, best rating
                // first; LINQ's ordering is stable, so equal ratings keep store order.
                var ranked = rows.Where(row => row.Run.Eligible && row.MatchingBenchmark).OrderByDescending(row => row.Run.Rating).ToList();
                // Ranks are 1-based and consecutive, so ties get different numbers.
                for (var i = 0; i < ranked.Count; i++) ranked[i].Rank = (i + 1).ToString();
                // Ranked rows come first, and the rest follow with their dash in group order.
                foreach (var row in ranked.Concat(rows.Except(ranked)))
                    Console.WriteLine(string.Join("  ", row.Rank, row.Player, row.LevelLabel, row.RawTime, row.Deaths + " deaths", "bonus " + row.LevelBonus, "adjusted " + row.AdjustedTime,
                        row.Motes + " motes", row.Platinum + " pp", "score " + row.Score, row.Status, row.Run.DateLabel, row.Run.Id.Substring(0, 12)));
            }
        }

        /// <summary>
        /// Ids are matched by ordinal prefix and exactly one match is required; x gives No result
        /// has an Id starting with x, and an empty prefix matches every run.
        /// </summary>
        static Run Find(RunStore store, string id) {
            var matches = store.Data.Runs.Where(run => run.Id.StartsWith(id, StringComparison.Ordinal)).ToList();
            if (matches.Count != 1) throw new InvalidDataException((matches.Count == 0 ? "No" : "More than one") + " result has an Id starting with " + id + ".");
            return matches[0];
        }

        /// <summary>
        /// A method of its own, so that only this command loads WPF.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Card(string path, Run run, RunStore store) {
            // Under Mono the WPF load failure appears when this call is reached, and Main reports
            // it with exit code 1.
            ReportCard.Save(path, run, store.LoadCombat(run));
        }

        static void Combat(CombatStats combat) {
            // Imported results come without a combat report, so null is an expected case and exits
            // 0.
            if (combat == null) {
                Console.WriteLine("This result has no combat report.");
                return;
            }
            Console.WriteLine("Damage {0:N0}  pet damage {1:N0}  healing cast {2:N0}  healing received {3:N0}  damage taken {4:N0}  largest incoming hit {5:N0}",
                combat.Damage, combat.PetDamage, combat.Healing, combat.HealingReceived, combat.DamageTaken, combat.LargestIncomingHit);
            Console.WriteLine("Hits {0}  criticals {1}  misses {2}  avoided {3}  kills {4}  active time {5}", combat.Hits, combat.Criticals, combat.Misses, combat.Avoided, combat.Kills, Rules.Time(combat.ActiveSeconds));
            Console.WriteLine("Fights");
            // Example from the job tests: #1  00:42  00:02  a fear golem  damage 120  taken 45
            // deaths 0.
            foreach (var fight in combat.Fights)
                Console.WriteLine("  #{0}  {1}  {2}  {3}  damage {4:N0}  taken {5:N0}  deaths {6}  dps {7}", fight.Number, fight.Started, fight.Duration, fight.FirstTarget, fight.Damage, fight.Taken, fight.Deaths, fight.Dps);
            Console.WriteLine("Damage sources");
            foreach (var source in combat.Sources.Values)
                Console.WriteLine("  {0}  {1}  damage {2:N0}  hits {3}  criticals {4}  max hit {5:N0}", source.Actor, source.Name, source.Damage, source.Hits, source.Criticals, source.MaxHit);
            Console.WriteLine("Incoming sources");
            foreach (var source in combat.IncomingSources.Values)
                Console.WriteLine("  {0}  {1}  damage {2:N0}  hits {3}  avoided {4}  max hit {5:N0}", source.Enemy, source.Attack, source.Damage, source.Hits, source.Avoided, source.MaxHit);
            Console.WriteLine("Timeline");
            // Example: 00:50  Kill  You → a fear golem  Killing blow  0  fight 1.
            foreach (var item in combat.Events)
                Console.WriteLine("  {0}  {1}  {2} → {3}  {4}  {5:N0}  fight {6}", item.Time, item.Kind, item.Source, item.Target, item.Ability, item.Amount, item.Fight);
        }
    }
}
