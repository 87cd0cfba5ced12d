/*
 * Exercises each command end to end through the program's start. Log.Folder gives each test a
 * folder of its own, Log.Write puts a log into it, and Log.Program is given that folder, the exit
 * code expected and the arguments, and returns the printed output. Log.Store reopens the store
 * that a command left. Watch never returns, so its test starts the program as a child process,
 * appends the crawl while it runs and kills it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace IAmLegend.Tests {
    /// <summary>
    /// One test a job, each through the program's start.
    /// </summary>
    public class JobTests {
        [Fact]
        public void WatchTimesACrawlLiveAndStoresIt() {
            var config = Log.Folder();
            var log = Log.Write(config, new string[0]);
            // This is the program's own executable; under Mono it runs through the mono command
            // with this path as the first argument.
            var exe = typeof(RunStore).Assembly.Location;
            var mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "watch \"" + log + "\" solo 40") { UseShellExecute = false, RedirectStandardOutput = true };
            // The child's configuration root is the test folder, where the later checks look for
            // CrawlTimer's results and combat files.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
            var output = new StringBuilder();
            // The output handler sets these from another thread, so the test waits on them with a
            // timeout instead of polling.
            var waiting = new ManualResetEventSlim();
            var finished = new ManualResetEventSlim();
            using (var process = Process.Start(start)) {
                process.OutputDataReceived += (sender, line) => {
                    // The buffer is locked because both the handler and the failure messages read
                    // or write it.
                    lock (output) output.AppendLine(line.Data);
                    // The crawl may be appended only after this notice, because the tail opens
                    // before the notice is printed and skips what the file already held.
                    if (line.Data == "Waiting for a fresh instance.") waiting.Set();
                    if (line.Data != null && line.Data.Contains("Logged finish")) finished.Set();
                };
                process.BeginOutputReadLine();
                try {
                    Assert.True(waiting.Wait(30000), "No notice: " + output);
                    // Each line ends with a newline, including the last, because the tail holds
                    // back an unfinished line.
                    Log.Append(log, string.Join(Environment.NewLine, Log.Crawl) + Environment.NewLine);
                    Assert.True(finished.Wait(30000), "No finish: " + output);
                } finally {
                    // The process is killed even on success, because watch loops forever.
                    process.Kill();
                }
            }
            Assert.Contains("Timing this", output.ToString());
            // The run took 1425 seconds with one death and levels 41 to 42 from the log, and 1425
            // − 233 + 30 = 1222 seconds gives the adjusted 20:22.
            Assert.Contains("23:45  1 deaths  level 41→42 · log  adjusted 20:22", output.ToString());
            var run = Log.Store(config).Data.Runs.Single();
            Assert.Equal("The Plane of Fear", run.Dungeon);
            // Combat reports are kept apart from results.json, one compressed file per Id.
            Assert.True(File.Exists(Path.Combine(config, "CrawlTimer", "combat", run.Id + ".json.gz")));
        }

        [Fact]
        public void ARaidEndsAtTheBossKillAndKeepsItsBossWhenShared() {
            var folder = Log.Folder();
            // Read without a benchmark lookup, the raid ends at the boss kill after 824 seconds,
            // and its dungeon is the boss's raid bracket.
            var run = RunStore.ReadLog(Log.Write(folder, Log.Raid), true, 40).Single();
            Assert.Equal("Lady Vox (Raid)", run.Dungeon);
            Assert.Equal("Lady Vox", run.RaidBoss);
            Assert.Equal(824, run.ElapsedSeconds);
            var file = Path.Combine(folder, "shared.json");
            RunStore.Export(file, new[] { run });
            Assert.Contains("\"RaidBoss\":\"Lady Vox\"", File.ReadAllText(file));
            Assert.Equal("Lady Vox", RunStore.ReadPacket(file).Single().RaidBoss);
        }

        [Fact]
        public void RewardLootCountsUntilThePlayerLeaves() {
            var engine = new RaceEngine("Aldric", "Testserver", true, 40);
            // The chest comes after the finish, so the run returns with its totals open and later
            // lines still change it.
            var run = Log.Feed(engine, Log.Crawl.Take(11)).Single();
            Assert.Equal("Reward totals open", run.Status);
            var revision = engine.Revision;
            engine.Feed(Log.Crawl[11]);
            // The chest line changes one run once, so Revision rises by exactly one; Watch relies
            // on this to store the open run again.
            Assert.Equal(revision + 1, engine.Revision);
            Assert.Equal(5, run.Loot.ChestMotes);
            engine.Feed(Log.Crawl[12]);
            Assert.True(run.LootClosed);
            Assert.Equal("Logged finish", run.Status);
            // Once the player has left, this chest line adds nothing, and Motes stays at 6.
            engine.Feed(Log.At(1600, "You looted 2 Motes of Fear from Reward Chest and stored it in your currency."));
            Assert.Equal(6, run.Loot.Motes);
        }

        [Fact]
        public void ReadAddsEveryRunOfASavedLog() {
            var config = Log.Folder();
            var log = Log.Write(config, Log.Crawl.Concat(Log.Raid));
            // Both runs in the combined log are stored in log order; the second read finds both
            // Ids already stored.
            Assert.Contains("2 runs read, 2 new.", Log.Program(config, 0, "read", log, "solo", "40"));
            Assert.Equal(new[] { "The Plane of Fear", "Lady Vox (Raid)" }, Log.Store(config).Data.Runs.Select(run => run.Dungeon));
            Assert.Contains("2 runs read, 0 new.", Log.Program(config, 0, "read", log, "solo", "40"));
        }

        [Fact]
        public void BoardRanksMatchingEligibleResults() {
            var config = Log.Folder();
            Log.Program(config, 0, "read", Log.Write(config, Log.Crawl.Concat(Log.Raid)), "solo", "40");
            var lines = Log.Program(config, 0, "board").Split('\n');
            Assert.Equal("The Plane of Fear  D4  benchmark 40:00", lines[0].TrimEnd());
            // This is the only ranked row, since it is eligible and scored on the stored
            // benchmark.
            Assert.StartsWith("1  Aldric  41→42 · log  23:45  1 deaths  bonus −03:53  adjusted 20:22  6 motes  7.00 pp  score 4,081  Logged finish", lines[1]);
            // lines[2] is the raid block's header; its row stays unranked with a dash.
            Assert.StartsWith("—  Aldric  42 · log  13:44", lines[3]);
            Log.Program(config, 0, "benchmark", "The Plane of Fear", "4", "1800");
            // Storing 1800 for the same dungeon and tier unranks the run without rescoring it, and
            // its status names the difference.
            Assert.Contains("—  Aldric  41→42 · log  23:45  1 deaths  bonus −03:53  adjusted 20:22  6 motes  7.00 pp  score 4,081  Different benchmark", Log.Program(config, 0, "board"));
        }

        [Fact]
        public void BenchmarkIsUsedByNewRuns() {
            var config = Log.Folder();
            // 59 seconds is refused with exit 1 and nothing is stored.
            Assert.Contains("between 1 minute and 24 hours", Log.Program(config, 1, "benchmark", "The Plane of Fear", "4", "59"));
            Assert.Empty(Log.Store(config).Data.Benchmarks);
            Log.Program(config, 0, "benchmark", "The Plane of Fear", "4", "1800");
            Log.Program(config, 0, "read", Log.Write(config, Log.Crawl), "solo", "40");
            // A run read after the benchmark command is scored on 1800 rather than the 2400 seen
            // without one.
            Assert.Equal(1800, Log.Store(config).Data.Runs.Single().BenchmarkSeconds);
        }

        [Fact]
        public void ExportWritesAShareableFile() {
            var config = Log.Folder();
            var file = Path.Combine(config, "shared.json");
            Log.Program(config, 0, "read", Log.Write(config, Log.Crawl.Concat(Log.Raid)), "solo", "40");
            Assert.Contains("2 results exported", Log.Program(config, 0, "export", file));
            var packet = RunStore.Json().Deserialize<Packet>(File.ReadAllText(file));
            Assert.Equal("legend-rating-v2", packet.Rules);
            // The packet lists the runs in store order.
            Assert.Equal(Log.Store(config).Data.Runs.Select(run => run.Id), packet.Runs.Select(run => run.Id));
        }

        [Fact]
        public void ImportAddsVerifiedResultsAndRefusesTamperedFiles() {
            var folder = Log.Folder();
            var file = Path.Combine(folder, "shared.json");
            // The packet is built directly from ReadLog in one folder and imported into a fresh
            // one.
            RunStore.Export(file, RunStore.ReadLog(Log.Write(folder, Log.Crawl.Concat(Log.Raid)), true, 40));
            var config = Log.Folder();
            Assert.Contains("2 new of 2 verified results imported.", Log.Program(config, 0, "import", file));
            // The second import verifies both results again but adds neither, since both Ids are
            // already stored.
            Assert.Contains("0 new of 2 verified results imported.", Log.Program(config, 0, "import", file));
            Assert.All(Log.Store(config).Data.Runs, run => Assert.Equal("Imported result", run.Origin));
            // 824 is the raid's elapsed time; the change makes the replay disagree, and the whole
            // file is refused, so the fresh store stays empty.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"ElapsedSeconds\":824", "\"ElapsedSeconds\":700"));
            var tampered = Log.Folder();
            Assert.Contains("does not match", Log.Program(tampered, 1, "import", file));
            Assert.Empty(Log.Store(tampered).Data.Runs);
            File.WriteAllText(file, "plain notes");
            // Text that is not JSON is refused with exit 1 through the serializer's error.
            Assert.Contains("Invalid JSON", Log.Program(tampered, 1, "import", file));
        }

        [Fact]
        public void CardSavesAReportCardWhereWpfRuns() {
            Assert.NotNull(typeof(ReportCard).Assembly.GetManifestResourceStream("report-scroll.png"));
            var config = Log.Folder();
            var card = Path.Combine(config, "card.jpg");
            Log.Program(config, 0, "read", Log.Write(config, Log.Crawl), "solo", "40");
            var id = Log.Store(config).Data.Runs.Single().Id.Substring(0, 12);
            // Without WPF under Mono, card exits 1 with the load failure after the read command
            // has already worked.
            if (Type.GetType("Mono.Runtime") != null) {
                Assert.Contains("Could not load file or assembly", Log.Program(config, 1, "card", id, card));
                return;
            }
            Log.Program(config, 0, "card", id, card);
            Assert.True(new FileInfo(card).Length > 0);
        }

        [Fact]
        public void CombatShowsAStoredResultsReport() {
            var config = Log.Folder();
            var file = Path.Combine(config, "shared.json");
            Log.Program(config, 0, "read", Log.Write(config, Log.Crawl), "solo", "40");
            // The combat report is not written into results.json.
            Assert.DoesNotContain("Sources", File.ReadAllText(Path.Combine(config, "CrawlTimer", "results.json")));
            var id = Log.Store(config).Data.Runs.Single().Id.Substring(0, 12);
            var report = Log.Program(config, 0, "combat", id);
            Assert.Contains("Damage 120  pet damage 0", report);
            Assert.Contains("  #1  00:42  00:02  a fear golem  damage 120  taken 45  deaths 0", report);
            Assert.Contains("  00:50  Kill  You → a fear golem  Killing blow  0  fight 1", report);
            Assert.Contains("No result", Log.Program(config, 1, "combat", "x"));
            Log.Program(config, 0, "export", file);
            var imported = Log.Folder();
            Log.Program(imported, 0, "import", file);
            // Export does not carry combat, so the imported copy has none, and the command still
            // exits 0.
            Assert.Contains("no combat report", Log.Program(imported, 0, "combat", id));
        }

        [Fact]
        public void ResultsAndDeclarationsAreKeptAcrossStarts() {
            var config = Log.Folder();
            var log = Path.Combine(config, "chat.txt");
            Assert.Contains("Declared levels must be from 1 to 50.", Log.Program(config, 1, "watch", log, "solo", "51"));
            // chat.txt fails the log-name check, yet the path, the group declaration and level 30
            // are stored first.
            Assert.Contains("eqlog_Character_Server.txt", Log.Program(config, 1, "watch", log, "group", "30"));
            var data = Log.Store(config).Data;
            Assert.Equal(log, data.LogPath);
            Assert.False(data.SoloDeclared);
            Assert.Equal(30, data.Level);
            // With no arguments, watch reuses the stored path and fails the same way.
            Assert.Contains("eqlog_Character_Server.txt", Log.Program(config, 1, "watch"));
            var results = Path.Combine(config, "CrawlTimer", "results.json");
            // A schema 1 file with one bare run is shown as Legacy · reimport log, and opening it
            // leaves a .pre-v2 copy.
            File.WriteAllText(results, "{\"Schema\":1,\"Runs\":[{\"Id\":\"" + new string('a', 64) + "\",\"Dungeon\":\"Kedge Keep\",\"ElapsedSeconds\":900}]}");
            Assert.Contains("Legacy · reimport log", Log.Program(config, 0, "board"));
            Assert.True(File.Exists(results + ".pre-v2"));
            // The next save writes schema 2 and keeps the file it replaced as .bak; tier 0 works
            // as a benchmark key.
            Log.Program(config, 0, "benchmark", "Kedge Keep", "0", "1200");
            Assert.StartsWith("{\"Schema\":2,", File.ReadAllText(results));
            Assert.Contains("\"Schema\":1", File.ReadAllText(results + ".bak"));
            Assert.Equal(1200, Log.Store(config).Data.Benchmark("Kedge Keep", 0));
        }
    }
}
