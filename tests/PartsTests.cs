/*
 * Unit checks for the pieces behind the commands: LogTail's reading of appended text, LootParser
 * and LootTotals, the scoring arithmetic in Rules, RunStore's refusals and import merging, and the
 * boss naming in Raids. Each test builds its input from strings or in a fresh folder from
 * Log.Folder, so none depends on stored results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace IAmLegend.Tests {
    public class LogTailTests {
        [Fact]
        public void ReadsOnlyWholeNewLines() {
            var path = Path.Combine(Log.Folder(), "log.txt");
            // Text present when the tail opens is skipped, including the rest of the partial line
            // that is appended later.
            Log.Append(path, "old line\npartial");
            var tail = new LogTail(path);
            Log.Append(path, " rest\r\nnext\r\nhalf");
            // CRLF endings are stripped, and half stays buffered until its line ends.
            Assert.Equal(new[] { "next" }, tail.Poll());
            Log.Append(path, "way\n" + new string('x', 16385) + "\nafter\n");
            // A line of 16385 characters is not returned, and reading goes on after it.
            Assert.Equal(new[] { "halfway", "after" }, tail.Poll());
        }

        [Fact]
        public void ThrowsWhenTheLogIsRewrittenOrShortened() {
            var path = Path.Combine(Log.Folder(), "log.txt");
            Log.Append(path, "first line\n");
            var tail = new LogTail(path);
            // The new text has the same length as the old, so only the change in text already read
            // can trigger the error.
            File.WriteAllText(path, "other line\n");
            Log.Keep(path);
            Assert.StartsWith("Previously read log content changed", Assert.Throws<IOException>(() => tail.Poll()).Message);
            tail = new LogTail(path);
            File.WriteAllText(path, "short\n");
            Log.Keep(path);
            Assert.StartsWith("The log was replaced or shortened", Assert.Throws<IOException>(() => tail.Poll()).Message);
        }
    }

    public class LootTests {
        [Fact]
        public void ParsesCoinMotesSalesAndChestItems() {
            // Coin converts at 1000 copper per platinum and 100 per gold: 1,234 pp, 2 gp and 3 cp
            // come to 1234203.
            Assert.Equal(1234000 + 200 + 3, LootParser.Parse("You receive 1,234 platinum, 2 gold and 3 copper from the corpse.").Copper);
            Assert.Equal(1, LootParser.Parse("You looted an Mote of Fear from a ghoul's corpse and stored it in your currency.").Quantity);
            var motes = LootParser.Parse("--You have looted 12 Motes of Hate from Reward Chest.--");
            Assert.Equal(new object[] { "mote", 12, "Mote of Hate", "Reward Chest" }, new object[] { motes.Kind, motes.Quantity, motes.MoteType, motes.Source });
            // Quantities of 10001 and of 0 are both refused with null.
            Assert.Null(LootParser.Parse("You looted 10001 Motes of Hate from Reward Chest.--"));
            Assert.Null(LootParser.Parse("You looted 0 Motes of Hate from a ghoul's corpse and stored it in your currency."));
            var sale = LootParser.Parse("You looted a Rusty Dagger from a ghoul's corpse and sold it for free.");
            Assert.Equal("sale", sale.Kind);
            Assert.Equal(0, sale.Copper);
            var totals = new LootTotals();
            // A chest item stored in bags only marks the chest as seen.
            totals.Add(LootParser.Parse("You looted a Fearstone Amulet from Reward Chest and stored it in your bags."), false);
            Assert.True(totals.ChestSeen);
            Assert.True(totals.SameAs(new LootTotals { ChestSeen = true }));
        }

        [Fact]
        public void SameAsIgnoresTheOrderOfMoteTypes() {
            var one = new LootTotals { MoteTypes = new Dictionary<string, int> { { "Mote of Fear", 2 }, { "Mote of Hate", 1 } } };
            var two = new LootTotals { MoteTypes = new Dictionary<string, int> { { "Mote of Hate", 1 }, { "Mote of Fear", 2 } } };
            // SameAs compares mote types by name and count, not by insertion order.
            Assert.True(one.SameAs(two));
            two.MoteTypes["Mote of Hate"] = 3;
            Assert.False(one.SameAs(two));
        }
    }

    public class RulesTests {
        [Fact]
        public void ScoresAdjustedTimesAgainstTheBenchmark() {
            // Halving the time against the benchmark gives 4000; a benchmark under a minute scores
            // 0.
            Assert.Equal(4000m, Rules.Performance(1200, 2400));
            Assert.Equal(0m, Rules.Performance(1200, 59));
            Assert.Equal(2001, Rules.Rating(2400, 2400, new LootTotals { CoinCopper = 1000 }));
            Assert.Equal(2075, Rules.Rating(2400, 2400, new LootTotals { RegularMotes = 2, ChestMotes = 1 }));
            // 600 × 10 + 300 × 5 + 900 × 0 = 7500, and 7500 / 50 = 150.
            Assert.Equal(150, Rules.BonusSeconds(new[] { new LevelSegment { Level = 40, Seconds = 600 }, new LevelSegment { Level = 45, Seconds = 300 }, new LevelSegment { Level = 50, Seconds = 900 } }));
            var start = new DateTime(2026, 12, 15, 20, 0, 0);
            var attempt = new Attempt();
            attempt.Levels.Add(new LevelPoint { At = start, Level = 40 });
            attempt.Levels.Add(new LevelPoint { At = start.AddSeconds(600), Level = 41 });
            attempt.Levels.Add(new LevelPoint { At = start.AddSeconds(900), Level = 42 });
            // Segments stop at the given end: 600 seconds at level 40, then 100 at 41, and the
            // level-42 point after the end adds nothing.
            Assert.Equal(new[] { 600, 100 }, Rules.Segments(attempt, start.AddSeconds(700)).Select(s => s.Seconds));
            Assert.Equal("59:59", Rules.Time(3599));
            // Under an hour the time shows minutes and seconds; from an hour on, the hours lead.
            Assert.Equal("1:02:05", Rules.Time(3725));
        }
    }

    public class RunStoreTests {
        static Run Crawl(string folder) {
            return RunStore.ReadLog(Log.Write(folder, Log.Crawl), true, 40).Single();
        }

        [Fact]
        public void RefusesAnUnsupportedFileAndAnInvalidId() {
            var folder = Log.Folder();
            var results = Path.Combine(folder, "results.json");
            File.WriteAllText(results, "{\"Schema\":3,\"Runs\":[]}");
            Assert.Throws<InvalidDataException>(() => new RunStore(folder));
            // The unsupported schema makes opening fail and leaves the file untouched.
            Assert.Equal("{\"Schema\":3,\"Runs\":[]}", File.ReadAllText(results));
            var store = new RunStore(Log.Folder());
            // Ids are checked before use: path characters and uppercase letters are refused,
            // although both Ids have the 64-character length of valid ones.
            Assert.Throws<InvalidDataException>(() => store.Add(new Run { Id = "../" + new string('a', 61) }));
            Assert.Throws<InvalidDataException>(() => store.LoadCombat(new Run { Id = "A" + new string('a', 63) }));
        }

        [Fact]
        public void AnImportReplacesOnlyAnImportItExtends() {
            var folder = Log.Folder();
            var engine = new RaceEngine("Aldric", "Testserver", true, 40);
            // The run is taken while its totals are open and exported, then closed by the rest of
            // the crawl and exported again.
            var run = Log.Feed(engine, Log.Crawl.Take(11)).Single();
            var open = Path.Combine(folder, "open.json");
            var closed = Path.Combine(folder, "closed.json");
            RunStore.Export(open, new[] { run });
            Log.Feed(engine, Log.Crawl.Skip(11));
            RunStore.Export(closed, new[] { run });
            var store = new RunStore(Log.Folder());
            Assert.True(store.Add(RunStore.ReadPacket(open).Single()));
            // The closed import extends the open one, so it replaces it even though Add reports
            // nothing new; adding the open copy again does not undo this.
            Assert.False(store.Add(RunStore.ReadPacket(closed).Single()));
            Assert.True(store.Data.Runs.Single().LootClosed);
            Assert.False(store.Add(RunStore.ReadPacket(open).Single()));
            Assert.True(store.Data.Runs.Single().LootClosed);
            run.Issue = "Claimed by the player.";
            RunStore.Export(closed, new[] { run });
            // A changed Issue alone does not extend a result, so the stored copy keeps its empty
            // issue.
            Assert.False(store.Add(RunStore.ReadPacket(closed).Single()));
            Assert.Equal("", store.Data.Runs.Single().Issue);
            var local = new RunStore(Log.Folder());
            local.Add(Crawl(folder));
            // A result read from the local log is not replaced by this import.
            Assert.False(local.Add(RunStore.ReadPacket(closed).Single()));
            Assert.Equal("Local log", local.Data.Runs.Single().Origin);
        }

        [Fact]
        public void SharedResultsAreReplayedFromTheirEvidence() {
            var folder = Log.Folder();
            var file = Path.Combine(folder, "shared.json");
            var legacy = Crawl(folder);
            legacy.RuleVersion = "legend-rating-v1";
            Assert.Throws<InvalidDataException>(() => RunStore.Export(file, new[] { legacy }));
            // A tampered time is refused through the import command (JobTests).
            var changes = new List<Action<Run>> {
                run => run.Loot.ChestMotes += 1,
                run => run.BenchmarkSeconds = 1800,
                run => run.DeclaredLevel = 51,
                run => run.Evidence = null
            };
            // Any one of these changes to the second of two runs makes ReadPacket refuse the whole
            // file.
            foreach (var change in changes) {
                var runs = new[] { Crawl(folder), Crawl(folder) };
                change(runs[1]);
                RunStore.Export(file, runs);
                Assert.Throws<InvalidDataException>(() => RunStore.ReadPacket(file));
            }
            var claimed = Crawl(folder);
            claimed.Issue = "Claimed by the player.";
            RunStore.Export(file, new[] { claimed });
            // Replay does not check the issue text, so the claim comes through the import.
            Assert.Equal("Claimed by the player.", RunStore.ReadPacket(file).Single().Issue);
        }
    }

    public class RaidsTests {
        [Fact]
        public void KilledNamesOnlyABossSlainByThePlayerOrOneWordKiller() {
            // A boss is named when you slay it or when the killer's name is one word; a killer
            // such as a fire giant, or a kill that is no boss, gives null.
            Assert.Equal("Lady Vox", Raids.Killed("You have slain Lady Vox!"));
            Assert.Equal("Lord Nagafen", Raids.Killed("Lord Nagafen has been slain by Aldric!"));
            Assert.Null(Raids.Killed("Lord Nagafen has been slain by a fire giant!"));
            Assert.Null(Raids.Killed("You have slain a fear golem!"));
            Assert.Equal("Innoruuk (Raid)", Raids.Bracket(Raids.Boss("The Plane of Hate")));
        }
    }
}
