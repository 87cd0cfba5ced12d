/*
 * Turns game log lines into timed dungeon runs with a small state machine. Feed takes one raw line
 * and parses its timestamp and body. An attempt is created by the player's own instance-creation
 * message and starts when the player enters that dungeon. After the completion message it becomes
 * a finished run, which keeps collecting reward loot until the player leaves. Problems that do not
 * stop timing are recorded as Issue text instead of being thrown. Scored lines are kept as
 * evidence, so feeding them again rebuilds the same run. Revision increases when a run is produced
 * or a finished run changes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IAmLegend
{
    public sealed class RaceEngine
    {
        /// <summary>
        /// Matches a bracketed stamp of weekday, month, day, clock time and year, then one space
        /// and the body; the day may be padded with extra spaces.
        /// </summary>
        private static readonly Regex Line = new Regex(@"^\[(?<time>[A-Za-z]{3} [A-Za-z]{3} +\d{1,2} \d{2}:\d{2}:\d{2} \d{4})\] (?<body>.*)$", RegexOptions.Compiled);
        private static readonly Regex Creation = new Regex(@"^Player (?<player>\S+) creating instance (?<zone>.+) (?<id>\d+)\.$", RegexOptions.Compiled);
        private static readonly Regex Entry = new Regex(@"^You have entered (?<zone>.+)\.$", RegexOptions.Compiled);
        /// <summary>
        /// Matches a trailing tier such as " 3 (name)" at the end of a zone; the number is read as
        /// the difficulty on entry.
        /// </summary>
        private static readonly Regex Tier = new Regex(@" (?<tier>\d+) \((?<name>[^)]+)\)$", RegexOptions.Compiled);
        private static readonly Regex Death = new Regex(@"^You have been slain by .+!$", RegexOptions.Compiled);
        private static readonly Regex LevelUp = new Regex(@"^You have gained a level! Welcome to level (?<level>\d+)!$", RegexOptions.Compiled);
        /// <summary>
        /// Pet names are learned from these stock replies and passed with every line to the
        /// attempt's combat tracker.
        /// </summary>
        private static readonly Regex PetSpeech = new Regex(@"^(?<pet>\S+) says, '(?:Following you, Master\.|Now .*holding master\.|Sorry, Master\.\.\.).*'$", RegexOptions.Compiled);
        private const string Finish = "You have completed the Dungeon Crawl and earned reward loot!";
        private readonly Func<string, int, int> benchmark;
        public readonly string? Player;
        public readonly string? Server;
        public bool SoloDeclared;
        public int DeclaredLevel;
        public int Revision { get; private set; }
        public Attempt? Active { get; private set; }
        public DateTime Latest { get; private set; }
        public string Notice { get; private set; }
        private readonly System.Collections.Generic.HashSet<string> pets = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the last level seen in the log so the next attempt can use it; a logged level loss
        /// clears it. lastLevelLine keeps that line so it can be copied into the new attempt's
        /// evidence.
        /// </summary>
        private int? knownLevel;
        private string? lastLevelLine;
        /// <summary>
        /// The last finished run, which still receives reward loot until a line shows the player
        /// left the instance.
        /// </summary>
        private Run? collecting;
        public RaceEngine(string? player, string? server, bool solo, int declaredLevel = 50, Func<string?, int, int>? benchmarkProvider = null)
        {
            Player = player; Server = server; SoloDeclared = solo; DeclaredLevel = declaredLevel;
            // Without a provider, the rule defaults supply the benchmark time.
            benchmark = benchmarkProvider ?? new Func<string, int, int>(Rules.DefaultBenchmark);
            Notice = "Waiting for a fresh instance.";
        }
        public static void Identity(string path, out string? player, out string? server)
        {
            // The player part cannot contain an underscore, so eqlog_Abc_Test_Server.log gives
            // player Abc and server Test_Server.
            var m = Regex.Match(System.IO.Path.GetFileName(path), @"^eqlog_(?<player>[^_]+)_(?<server>.+)\.(?:txt|log)$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new System.IO.InvalidDataException("Choose a game log named eqlog_Character_Server.txt so results can identify the player.");
            player = m.Groups["player"].Value; server = m.Groups["server"].Value;
        }
        public static string Zone(string value)
        {
            // The tier is removed first, then the size label: "Old Crypt - Solo 2 (Hard)" becomes
            // "Old Crypt - Solo", then "Old Crypt".
            value = Tier.Replace(value, "");
            value = Regex.Replace(value, @" - (?:Solo|Group|Raid)$", "", RegexOptions.IgnoreCase).Trim();
            // The caverns name is mapped onto the keep name, so the two compare equal as the same
            // dungeon.
            return value.Equals("The Permafrost Caverns", StringComparison.OrdinalIgnoreCase) ? "Permafrost Keep" : value;
        }
        /// <summary>
        /// Drops both the attempt and any run still collecting rewards. It also clears Latest so
        /// the next line's time does not count as moving backwards.
        /// </summary>
        public void Reset(string notice) { Active = null; collecting = null; Latest = DateTime.MinValue; Notice = notice; }
        private void Note(string line)
        {
            // Evidence is capped at 20000 lines; past the cap the line is dropped and the attempt
            // is flagged. Callers must make sure Active is set.
            if (Active.Evidence.Count >= 20000) { Active.Issue = "Too many run events; evidence limit reached."; return; }
            Active.Evidence.Add(line);
        }
        public Run? Feed(string text)
        {
            // Lines over 16384 characters are ignored, the same limit that import applies to
            // evidence lines.
            if (text.Length > 16384) return null;
            text = text.TrimEnd('\r');
            var match = Line.Match(text);
            if (!match.Success) return null;
            DateTime time;
            // Collapses the padding before a one-digit day so one of the two exact formats can
            // match.
            var stamp = Regex.Replace(match.Groups["time"].Value, " +", " ");
            if (!DateTime.TryParseExact(stamp, new[] { "ddd MMM d HH:mm:ss yyyy", "ddd MMM dd HH:mm:ss yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out time)) return null;
            var body = match.Groups["body"].Value;
            // Parsed once here because both the collecting run and the active attempt may use it.
            LootEvent? loot = LootParser.Parse(body);
            if (collecting != null)
            {
                // Checked against the previous line's time before Latest is updated further down.
                if (time < Latest) { collecting.Issue = "Log timestamps moved backwards while collecting rewards."; Revision++; }
                // Any of these means the player left the finished instance: a new instance is
                // created, a named zone is entered, the player is removed, or a loading screen
                // appears.
                bool leftInstance = Creation.IsMatch(body)
                    || (Entry.IsMatch(body) && !body.StartsWith("You have entered an area ", StringComparison.Ordinal))
                    || body.StartsWith(Player + " has been removed from ", StringComparison.OrdinalIgnoreCase)
                    || body == "LOADING, PLEASE WAIT...";
                if (leftInstance)
                {
                    // The leaving line is stored as evidence so that replaying the evidence also
                    // closes the run and gives the same LootClosed value.
                    if (collecting.Evidence.Count < 20000) collecting.Evidence.Add(text);
                    else collecting.Issue = "Too many scoring events; evidence limit reached.";
                    collecting.LootClosed = true; collecting = null; Revision++;
                }
                else if (loot != null)
                {
                    if (collecting.Evidence.Count >= 20000) collecting.Issue = "Too many scoring events; evidence limit reached.";
                    else
                    {
                        // Loot.Add gets false for reward chest items and for coin whose stamp
                        // equals the finish stamp; other loot picked up after completion gets
                        // true.
                        bool finishCoin = loot.Kind == "coin" && Rules.Stamp(time) == collecting.Finished;
                        collecting.Loot.Add(loot, loot.Source != "Reward Chest" && !finishCoin);
                        collecting.Evidence.Add(text);
                    }
                    // Either the loot or the Issue changed, so Revision increases in both
                    // branches.
                    Revision++;
                }
            }
            // Collecting a finished run does not stop normal processing, so the same line may also
            // start a new attempt below.
            if (Active != null && time < Latest) Active.Issue = "Log timestamps moved backwards during the attempt.";
            Latest = time;
            var petMatch = PetSpeech.Match(body);
            if (petMatch.Success) pets.Add(petMatch.Groups["pet"].Value);
            // Combat receives whole seconds since the start, floored at zero if the clock went
            // backwards.
            if (Active != null && Active.Started.HasValue) Active.Combat.Feed(body, Math.Max(0, (int)(time - Active.Started.Value).TotalSeconds), Player, pets);
            var levelMatch = LevelUp.Match(body);
            if (levelMatch.Success)
            {
                int level = int.Parse(levelMatch.Groups["level"].Value);
                // Levels outside 1 to 50 are ignored, but the line still returns without further
                // handling.
                if (level >= 1 && level <= 50)
                {
                    knownLevel = level; lastLevelLine = text;
                    if (Active != null)
                    {
                        // After the start, each level-up must be exactly one above the current
                        // level. Going from 20 to 22 flags an issue, but 22 is still recorded.
                        if (Active.Started.HasValue && level != Active.Level + 1) Active.Issue = "A level-up conflicts with the previous level or skips a level. Review the fallback and logging coverage.";
                        Active.Level = level; Active.LevelFromLog = true;
                        // These level points are passed to Rules.Segments when the run finishes.
                        if (Active.Started.HasValue) Active.Levels.Add(new LevelPoint { At = time, Level = level, FromLog = true });
                        Note(text);
                    }
                }
                return null;
            }
            if (body.StartsWith("You have lost a level", StringComparison.Ordinal))
            {
                // After a loss the level is unknown, so the next attempt falls back to the
                // declared level.
                knownLevel = null; lastLevelLine = null;
                if (Active != null) { Active.Issue = "A level loss was recorded without a confirmed new level."; Note(text); }
                return null;
            }
            var created = Creation.Match(body);
            if (created.Success)
            {
                // Any creation line discards the current attempt, including one created by another
                // player.
                Active = null;
                if (!created.Groups["player"].Value.Equals(Player, StringComparison.OrdinalIgnoreCase))
                {
                    Notice = "Another player created this instance. Waiting for your fresh solo instance.";
                    return null;
                }
                // The attempt's level comes from the log when it is known, otherwise from the
                // declared level.
                var attempt = new Attempt
                {
                    Dungeon = Zone(created.Groups["zone"].Value),
                    Instance = created.Groups["id"].Value,
                    Created = time,
                    SoloDeclared = SoloDeclared,
                    DeclaredLevel = DeclaredLevel,
                    Level = knownLevel ?? DeclaredLevel,
                    LevelFromLog = knownLevel.HasValue,
                };
                Active = attempt;
                // The earlier level-up line is copied into the evidence so that replaying the
                // evidence alone yields the same level.
                if (lastLevelLine != null) Note(lastLevelLine);
                Note(text);
                Notice = "Fresh instance detected. Waiting for entry.";
                return null;
            }
            // Everything below needs an attempt in progress.
            if (Active == null) return null;
            var enterMatch = Entry.Match(body);
            if (enterMatch.Success)
            {
                var enteredZone = enterMatch.Groups["zone"].Value;
                // Messages of the form "You have entered an area ..." are not zone changes and are
                // skipped.
                if (enteredZone.StartsWith("an area ", StringComparison.OrdinalIgnoreCase)) return null;
                Note(text);
                Active.CurrentZone = Zone(enteredZone);
                if (Active.CurrentZone.Equals(Active.Dungeon, StringComparison.OrdinalIgnoreCase))
                {
                    var tierMatch = Tier.Match(enteredZone);
                    // A zone with no tier suffix counts as tier 0.
                    int tier = tierMatch.Success ? int.Parse(tierMatch.Groups["tier"].Value, CultureInfo.InvariantCulture) : 0;
                    // Only the first entry into the created dungeon starts the clock and fixes the
                    // difficulty and benchmark. Entering at tier 2 and re-entering at tier 3 flags
                    // an issue and keeps 2.
                    if (!Active.Started.HasValue)
                    {
                        Active.Started = time;
                        Active.Difficulty = tier;
                        Active.BenchmarkSeconds = benchmark(Active.Dungeon, tier);
                        Active.Levels.Add(new LevelPoint { At = time, Level = Active.Level, FromLog = Active.LevelFromLog });
                    }
                    else if (Active.Difficulty != tier) Active.Issue = "Difficulty changed or could not be matched on re-entry.";
                    // Tiers above 4 are still timed but carry an issue.
                    if (tier > 4) Active.Issue = "Difficulty is outside the D0–D4 ruleset.";
                    // Any entry can show the solo label; a group or raid label in any entry flags
                    // an issue.
                    if (enteredZone.IndexOf(" - Solo", StringComparison.OrdinalIgnoreCase) >= 0) Active.SoloLabelSeen = true;
                    if (Regex.IsMatch(enteredZone, @" - (?:Group|Raid)\b", RegexOptions.IgnoreCase)) Active.Issue = "A group or raid instance label was recorded.";
                    Notice = "Timing this attempt. Finish requires the game's Dungeon Crawl completion message.";
                }
                else if (!Active.Started.HasValue) Active.Issue = "The first entry after creation did not match the created dungeon.";
                return null;
            }
            // Removal from the instance abandons the attempt without a result.
            if (body.StartsWith(Player + " has been removed from ", StringComparison.OrdinalIgnoreCase))
            {
                Reset("Instance ended. Waiting for a fresh instance.");
                return null;
            }
            if (body == "You have entered an area where levitation effects do not function.") return null;
            // Loot counts only once the attempt has started, and only while the player is inside
            // the created dungeon.
            if (loot != null && Active.Started.HasValue && Active.CurrentZone.Equals(Active.Dungeon, StringComparison.OrdinalIgnoreCase))
            {
                if (Active.Evidence.Count >= 20000) Active.Issue = "Too many scoring events; evidence limit reached.";
                else { Active.Loot.Add(loot, false); Note(text); }
            }
            if (Active.Started.HasValue && Death.IsMatch(body))
            {
                // Only the count is kept here; ElapsedSeconds below remains the raw clock time.
                Active.Deaths++;
                Note(text);
                Notice = "Player death recorded. +30 seconds. The clock keeps running.";
            }
            else if (body.StartsWith("Returning to Zone Safe Point.", StringComparison.Ordinal) || body == "LOADING, PLEASE WAIT...")
            {
                // Recovery and loading lines are kept as evidence only.
                Note(text);
            }
            else if (body == Finish)
            {
                Note(text);
                // A completion without a started attempt produces no run.
                if (!Active.Started.HasValue)
                {
                    Reset("Completion found without a fresh entry. No ranked result created.");
                    return null;
                }
                if (!Active.CurrentZone.Equals(Active.Dungeon, StringComparison.OrdinalIgnoreCase)) Active.Issue = "Completion was recorded outside the starting dungeon.";
                double seconds = (time - Active.Started.Value).TotalSeconds;
                // Out-of-range durations are flagged and the stored seconds are clamped; 90000
                // seconds is stored as 86400.
                if (seconds <= 0 || seconds > 86400) Active.Issue = "Run duration is outside the supported 1 second–24 hour range.";
                var run = new Run
                {
                    RuleVersion = "legend-rating-v2",
                    Player = Player,
                    Server = Server,
                    Dungeon = Active.Dungeon,
                    Instance = Active.Instance,
                    Difficulty = Active.Difficulty,
                    Started = Rules.Stamp(Active.Started.Value),
                    Finished = Rules.Stamp(time),
                    ElapsedSeconds = (int)Math.Max(0, Math.Min(86400, seconds)),
                    Deaths = Active.Deaths,
                    SoloDeclared = Active.SoloDeclared,
                    SoloLabelSeen = Active.SoloLabelSeen,
                    Issue = Active.Issue,
                    Origin = "Local log",
                    Evidence = Active.Evidence.ToList(),
                    Level = Active.Level,
                    DeclaredLevel = Active.DeclaredLevel,
                    LevelFromLog = Active.LevelFromLog,
                    Combat = Active.Combat,
                };
                run.LevelSegments = Rules.Segments(Active, time);
                run.BenchmarkSeconds = Active.BenchmarkSeconds;
                run.Loot = Active.Loot;
                // The run counts as levelled from the log only if there is at least one segment
                // and every segment came from the log.
                run.LevelFromLog = run.LevelSegments.Count > 0 && run.LevelSegments.All(segment => segment.FromLog);
                // The same log read twice gives the same Id, which RunStore uses to find
                // duplicates. A different benchmark gives a different Id.
                run.Id = Rules.Hash(string.Join("|", new[] { run.RuleVersion, run.BenchmarkSeconds.ToString(CultureInfo.InvariantCulture), Player.ToLowerInvariant(), Server.ToLowerInvariant(), run.Dungeon.ToLowerInvariant(), run.Instance, run.Started, run.Finished }));
                Active = null;
                // The returned run stays referenced as collecting and shares the attempt's Loot,
                // so later reward loot updates the object the caller received.
                collecting = run;
                Revision++;
                Notice = "Crawl complete. Time frozen; reward totals update until you leave the instance.";
                return run;
            }
            return null;
        }
    }
}
