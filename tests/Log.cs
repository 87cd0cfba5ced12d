using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

// The program's tests share the process's console and data folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IAmLegend.Tests {
    /// <summary>
    /// Game log lines, data folders and the program's start, shared by the tests.
    /// </summary>
    static class Log {
        static readonly DateTime Start = new DateTime(2026, 12, 15, 20, 0, 0);

        public static string At(int second, string body) {
            return "[" + Start.AddSeconds(second).ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture) + "] " + body;
        }

        /// <summary>
        /// A solo crawl of The Plane of Fear at tier 4: entry at 20 s, a level-up at 270 s, one
        /// death, completion at 1445 s, Reward Chest motes, then leaving.
        /// </summary>
        public static readonly string[] Crawl = {
            At(0, "You have gained a level! Welcome to level 41!"),
            At(5, "Player Aldric creating instance The Plane of Fear - Solo 4 (Legendary) 40123."),
            At(20, "You have entered The Plane of Fear - Solo 4 (Legendary)."),
            At(62, "You slash a fear golem for 120 points of damage."),
            At(64, "A fear golem hits YOU for 45 points of damage."),
            At(70, "You have slain a fear golem!"),
            At(74, "You receive 3 platinum and 40 gold from the corpse."),
            At(76, "You looted a Mote of Fear from a fear golem's corpse and stored it in your currency."),
            At(270, "You have gained a level! Welcome to level 42!"),
            At(582, "You have been slain by a dread wraith!"),
            At(1445, "You have completed the Dungeon Crawl and earned reward loot!"),
            At(1452, "You looted 5 Motes of Fear from Reward Chest and stored it in your currency."),
            At(1540, "You have entered The Plane of Tranquility.")
        };

        /// <summary>
        /// A raid in Permafrost Keep, ended by the Lady Vox kill line, then leaving.
        /// </summary>
        public static readonly string[] Raid = {
            At(1860, "Player Aldric creating instance Permafrost Keep - Solo 2 (Heroic) 40124."),
            At(1878, "You have entered Permafrost Keep - Solo 2 (Heroic)."),
            At(2700, "You pierce Lady Vox for 300 points of damage."),
            At(2702, "You have slain Lady Vox!"),
            At(2790, "You have entered The Plane of Tranquility.")
        };

        public static string Folder() {
            var folder = Path.Combine(Path.GetTempPath(), "crawltimer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Write(string folder, IEnumerable<string> lines) {
            var path = Path.Combine(folder, "eqlog_Aldric_Testserver.txt");
            File.WriteAllLines(path, lines);
            Keep(path);
            return path;
        }

        /// <summary>
        /// Appends as the game does, keeping the creation time that LogTail checks on each poll.
        /// </summary>
        public static void Append(string path, string text) {
            File.AppendAllText(path, text);
            Keep(path);
        }

        /// <summary>
        /// Mono on Linux takes the earlier of a file's modification and change times for its
        /// creation time, and sets a modification time only to the microsecond, so the tests keep
        /// it at one whole second, as a log's creation time stays put on Windows.
        /// </summary>
        public static void Keep(string path) {
            File.SetLastWriteTimeUtc(path, new DateTime(2026, 12, 15, 0, 0, 0, DateTimeKind.Utc));
        }

        public static List<Run> Feed(RaceEngine engine, IEnumerable<string> lines) {
            return lines.Select(engine.Feed).Where(run => run != null).ToList();
        }

        /// <summary>
        /// Starts the program in this process with its data folder under the given
        /// XDG_CONFIG_HOME, the folder Mono gives for ApplicationData, and returns its output.
        /// </summary>
        public static string Program(string config, int code, params string[] args) {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            int result;
            try {
                result = (int)typeof(RunStore).Assembly.EntryPoint.Invoke(null, new object[] { args });
            } finally {
                Console.SetOut(console);
            }
            Assert.True(result == code, "Exit code " + result + ": " + output);
            return output.ToString();
        }

        public static RunStore Store(string config) {
            return new RunStore(Path.Combine(config, "CrawlTimer"));
        }
    }
}
