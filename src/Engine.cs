/*
 * Turns combat log message bodies into running totals, a capped timeline and fight groupings, and
 * holds the arithmetic used to score runs. CombatStats.Feed tries its patterns in a fixed order.
 * It hands each match to Out for damage dealt by the player or a listed pet, or to In for damage
 * taken or avoided. Healing, misses, deaths, kills and level-ups are recorded directly. Every path
 * ends in Event, which appends to Events and groups combat into Fight records by time gaps. Rules
 * turns elapsed seconds, deaths, level segments and loot into a rating, and formats times, stamps
 * and hashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace IAmLegend {
    public sealed class DamageSource { public string Name { get; set; } public string Actor { get; set; } public long Damage { get; set; } public int Hits { get; set; } public int Criticals { get; set; } public long MaxHit { get; set; } }
    public sealed class IncomingSource { public string Enemy { get; set; } public string Attack { get; set; } public long Damage { get; set; } public int Hits { get; set; } public int Avoided { get; set; } public long MaxHit { get; set; } }
    /// <summary>
    /// Second is whatever value the caller passed to Feed. Time renders it as mm:ss or h:mm:ss, and
    /// ScriptIgnore keeps that derived text out of JavaScriptSerializer output.
    /// </summary>
    public sealed class CombatEvent { public int Second { get; set; } public string Kind { get; set; } public string Source { get; set; } public string Target { get; set; } public string Ability { get; set; } public long Amount { get; set; } public int Fight { get; set; } [ScriptIgnore] public string Time { get { return Rules.Time(Second); } } }
    /// <summary>
    /// Duration and Dps treat a fight as lasting at least one second, so a single-event fight with
    /// Damage 500 shows 00:01 and 500.0 instead of dividing by zero.
    /// </summary>
    public sealed class Fight { public int Number { get; set; } public int Start { get; set; } public int End { get; set; } public string FirstTarget { get; set; } public long Damage { get; set; } public long Taken { get; set; } public int Deaths { get; set; } [ScriptIgnore] public string Started { get { return Rules.Time(Start); } } [ScriptIgnore] public string Duration { get { return Rules.Time(Math.Max(1, End - Start)); } } [ScriptIgnore] public string Dps { get { return (((double)Damage) / Math.Max(1, End - Start)).ToString("N1"); } } }
    public sealed class CombatStats {
        public CombatStats() { Sources = new Dictionary<string, DamageSource>(); IncomingSources = new Dictionary<string, IncomingSource>(); Events = new List<CombatEvent>(); Fights = new List<Fight>(); }
        public long Damage { get; set; } public long PetDamage { get; set; } public long Healing { get; set; } public long HealingReceived { get; set; } public long DamageTaken { get; set; } public long LargestIncomingHit { get; set; } public int IncomingHits { get; set; } public int Avoided { get; set; } public int Misses { get; set; } public int Kills { get; set; } public int Hits { get; set; } public int Criticals { get; set; } public bool TimelineLimited { get; set; }
        public Dictionary<string, DamageSource> Sources { get; set; }
        public Dictionary<string, IncomingSource> IncomingSources { get; set; }
        public List<CombatEvent> Events { get; set; }
        public List<Fight> Fights { get; set; }
        [ScriptIgnore] public long TotalDamage { get { return Damage + PetDamage; } }
        /// <summary>
        /// Uses the same one-second minimum as Fight.Duration, so three single-event fights count
        /// as 3 active seconds.
        /// </summary>
        [ScriptIgnore] public int ActiveSeconds { get { return Fights.Sum(f => Math.Max(1, f.End - f.Start)); } }
        /// <summary>
        /// Matches lines like "You slash a rat for 12 points of damage."; the optional word group
        /// absorbs a damage type such as "non-melee ", and a trailing parenthesised note lands in
        /// the critical group.
        /// </summary>
        static readonly Regex Direct = new Regex(@"^You (?<verb>\w+) (?<target>.+?) for (?<value>\d+) points of (?:[\w -]+ )?damage(?: by (?<spell>.+?))?\.(?: \((?<critical>[^)]+)\))?$", RegexOptions.Compiled);
        static readonly Regex Dot = new Regex(@"^(?<target>.+) has taken (?<value>\d+) damage from your (?<spell>.+?)\.(?: \((?<critical>[^)]+)\))?$", RegexOptions.Compiled);
        static readonly Regex OutgoingShield = new Regex(@"^(?<target>.+) (?:is|was) .+? by YOUR (?<spell>.+?) for (?<value>\d+) points of non-melee damage\.$", RegexOptions.Compiled);
        static readonly Regex Incoming = new Regex(@"^(?<source>.+) (?<verb>\w+) YOU for (?<value>\d+) points of (?:[\w -]+ )?damage(?: by (?<spell>.+?))?\.(?: \([^)]+\))?$", RegexOptions.Compiled);
        static readonly Regex IncomingDot = new Regex(@"^You have taken (?<value>\d+) damage from (?<spell>.+?)(?: by (?<source>.+?))?\.(?: \([^)]+\))?$", RegexOptions.Compiled);
        /// <summary>
        /// Shield and UnknownHit lines also fit Direct with verb "are" or "were", which is why Feed
        /// rejects those verbs there and lets these patterns claim them.
        /// </summary>
        static readonly Regex Shield = new Regex(@"^You (?:are|were) .+? by (?<source>.+)'s (?<spell>.+) for (?<value>\d+) points of non-melee damage\.$", RegexOptions.Compiled);
        static readonly Regex UnknownHit = new Regex(@"^You were hit by non-melee for (?<value>\d+) points of damage\.$", RegexOptions.Compiled);
        static readonly Regex Heal = new Regex(@"^(?<source>.+?) healed (?<target>.+?) for (?<value>\d+)(?: \(\d+\))? hit points(?: by (?<spell>.+?))?\.(?: \([^)]+\))?$", RegexOptions.Compiled);
        static readonly Regex Avoid = new Regex(@"^(?<source>.+) tries to (?<verb>\w+) YOU, but (?<outcome>.+)!.*$", RegexOptions.Compiled);
        static readonly Regex Miss = new Regex(@"^You try to (?<verb>\w+) (?<target>.+?), but (?<outcome>.+)!.*$", RegexOptions.Compiled);
        /// <summary>
        /// The source must be one token without spaces, and Feed accepts it only when that token is
        /// in the supplied pet names.
        /// </summary>
        static readonly Regex PetHit = new Regex(@"^(?<source>\S+) (?<verb>\w+) (?<target>.+?) for (?<value>\d+) points of (?:[\w -]+ )?damage(?: by (?<spell>.+?))?\.(?: \((?<critical>[^)]+)\))?$", RegexOptions.Compiled);
        static readonly Regex PetDot = new Regex(@"^(?<target>.+) has taken (?<value>\d+) damage from (?<spell>.+?) by (?<source>\S+)\.(?: \((?<critical>[^)]+)\))?$", RegexOptions.Compiled);
        static readonly Regex Death = new Regex(@"^You have been slain by (?<source>.+)!$", RegexOptions.Compiled);
        /// <summary>
        /// Groups combat by gaps: more than 12 seconds after the last fight's End opens a new
        /// fight, so hits at 100, 110 and 123 share one fight while a hit at 136 starts the next.
        /// FirstTarget is the attacker for incoming or avoided blows and the victim otherwise.
        /// </summary>
        void Event(int second, string kind, string source, string target, string ability, long amount, bool combat) {
            Fight f = Fights.LastOrDefault();
            if (combat) {
                // Once 5000 fights exist no new one opens, and later combat keeps extending the
                // last fight instead.
                if (f == null || second - f.End > 12) { if (Fights.Count < 5000) { f = new Fight { Number = Fights.Count + 1, Start = second, End = second, FirstTarget = kind == "Incoming" || kind == "Avoidance" ? source : target }; Fights.Add(f); } }
                // Only outgoing and pet damage add to Damage and only landed incoming hits add to
                // Taken; misses and avoidance just stretch End.
                if (f != null) { f.End = Math.Max(f.End, second); if (kind == "Outgoing" || kind == "Pet") f.Damage += amount; if (kind == "Incoming") f.Taken += amount; }
            }
            // Deaths are not combat, so they never open a fight; one counts toward the latest
            // fight only within 12 seconds of its End.
            if (kind == "Death" && f != null && second - f.End <= 12) f.Deaths += 1;
            // Past 100000 entries new events are dropped while totals keep growing, and
            // TimelineLimited marks the list as incomplete. Non-combat events carry the latest
            // fight's number however long ago it ended, or 0 before any fight.
            if (Events.Count < 100000) Events.Add(new CombatEvent { Second=second, Kind=kind, Source=source, Target=target, Ability=ability, Amount=amount, Fight=f == null ? 0 : f.Number });
            else TimelineLimited=true;
        }
        /// <summary>
        /// Unparseable text and values above one billion both become 0, so one absurd number cannot
        /// dominate totals, though the hit is still counted.
        /// </summary>
        static long Amount(Match match) { long value; return long.TryParse(match.Groups["value"].Value, out value) && value <= 1000000000 ? value : 0; }
        void Out(Match match, int second, bool pet, bool dot) {
            long amount = Amount(match);
            // Without a spell group the verb is used, so "You slash" becomes "Melee / slash"; the
            // " (DoT)" suffix keeps ticks and direct casts of one spell in separate rows.
            string ability = match.Groups["spell"].Success ? match.Groups["spell"].Value : "Melee / " + match.Groups["verb"].Value;
            if (dot) ability += " (DoT)";
            string actor = pet ? match.Groups["source"].Value + " (pet)" : "You";
            // A parenthesised note containing "Critical" in any case marks the hit critical; an
            // absent group gives an empty string and no critical.
            bool critical = match.Groups["critical"].Value.IndexOf("Critical", StringComparison.OrdinalIgnoreCase) >= 0;
            if (pet) PetDamage += amount; else Damage += amount;
            Hits++; if (critical) Criticals++;
            string key = actor + "|" + ability;
            // Rows are keyed by actor and ability; once 3000 keys exist every new combination
            // folds into one shared "Other" row, whose Actor stays whoever first created it, and
            // the event is labelled "Other" too.
            if (!Sources.ContainsKey(key)) { if (Sources.Count >= 3000) { key = "Other"; ability = "Other"; } if (!Sources.ContainsKey(key)) Sources[key] = new DamageSource { Name = ability, Actor = actor }; }
            DamageSource item = Sources[key]; item.Damage += amount; item.Hits++; if (critical) item.Criticals++; item.MaxHit = Math.Max(item.MaxHit, amount);
            Event(second, pet ? "Pet" : "Outgoing", actor, match.Groups["target"].Value, ability, amount, true);
        }
        void In(Match match, int second, string ability, bool avoided) {
            // Avoided blows carry zero damage but still create or reuse the source row so its
            // Avoided count can rise.
            long amount = avoided ? 0 : Amount(match);
            // UnknownHit has no source group and IncomingDot's is optional, so those lines fall
            // under "Unattributed".
            string source = match.Groups["source"].Success ? match.Groups["source"].Value : "Unattributed";
            // Lowercasing merges "A Rat" and "a rat" into one row, while Enemy keeps the spelling
            // seen first; the same 3000-row cap and "Other" row apply as for outgoing damage.
            string key = source.ToLowerInvariant() + "|" + ability;
            if (!IncomingSources.ContainsKey(key)) { if (IncomingSources.Count >= 3000) { key = "Other"; source = "Other"; } if (!IncomingSources.ContainsKey(key)) IncomingSources[key] = new IncomingSource { Enemy = source, Attack = ability }; }
            IncomingSource item = IncomingSources[key]; item.Damage += amount;
            // Hit counts, DamageTaken and both maximums change only for landed blows.
            if (avoided) { item.Avoided++; Avoided++; } else { item.Hits++; IncomingHits++; DamageTaken += amount; item.MaxHit = Math.Max(item.MaxHit, amount); LargestIncomingHit = Math.Max(LargestIncomingHit, amount); }
            Event(second, avoided ? "Avoidance" : "Incoming", source, "You", ability, amount, true);
        }
        /// <summary>
        /// Uses time 0, no player name and no pets, so only heals on "you" or "yourself" count as
        /// received and pet lines are never tried.
        /// </summary>
        public void Feed(string body) { Feed(body, 0, "", null); }
        public void Feed(string body, int second, string player, ICollection<string> pets) {
            // Chat lines are dropped before any pattern runs, so quoted text that looks like a
            // combat message is never counted.
            if (body.IndexOf(" tells ", StringComparison.Ordinal) >= 0 || body.IndexOf(" says, '", StringComparison.Ordinal) >= 0 || body.StartsWith("You say,") || body.IndexOf(" shouts,", StringComparison.Ordinal) >= 0) return;
            // The first matching pattern wins and returns, so the order below decides which
            // reading a line gets.
            Match match = Direct.Match(body); if (match.Success && match.Groups["verb"].Value != "are" && match.Groups["verb"].Value != "were") { Out(match, second, false, false); return; }
            match = Dot.Match(body); if (match.Success) { Out(match, second, false, true); return; }
            match = OutgoingShield.Match(body); if (match.Success) { Out(match, second, false, false); return; }
            match = Incoming.Match(body); if (match.Success) { In(match, second, match.Groups["spell"].Success ? match.Groups["spell"].Value : "Melee / " + match.Groups["verb"].Value, false); return; }
            match = IncomingDot.Match(body); if (match.Success) { In(match, second, match.Groups["spell"].Value + " (DoT)", false); return; }
            match = Shield.Match(body); if (match.Success) { In(match, second, "Damage shield / " + match.Groups["spell"].Value, false); return; }
            match = UnknownHit.Match(body); if (match.Success) { In(match, second, "Non-melee (unattributed)", false); return; }
            match = Avoid.Match(body); if (match.Success) { In(match, second, "Melee / " + match.Groups["verb"].Value, true); return; }
            // A miss adds no damage; the text after "but" becomes the event's ability.
            match = Miss.Match(body); if (match.Success) { Misses++; Event(second, "Miss", "You", match.Groups["target"].Value, match.Groups["outcome"].Value, 0, true); return; }
            match = Heal.Match(body);
            if (match.Success) {
                string source = match.Groups["source"].Value, target = match.Groups["target"].Value, spell = match.Groups["spell"].Value; long amount = Amount(match);
                // Healing is not combat, so it neither opens nor extends a fight. A self-heal
                // meets both conditions and is counted once as healing out and once as healing in.
                if (source == "You") { Healing += amount; Event(second, "Healing out", source, target, spell, amount, false); }
                if (target.Equals("you", StringComparison.OrdinalIgnoreCase) || target == "yourself" || (player.Length > 0 && target.Equals(player, StringComparison.OrdinalIgnoreCase))) { HealingReceived += amount; Event(second, "Healing in", source, "You", spell, amount, false); }
                return;
            }
            // Pet patterns run only after the player patterns fail, since PetHit would also fit
            // lines starting with "You".
            if (pets != null && pets.Count > 0) {
                match = PetHit.Match(body); if (match.Success && pets.Contains(match.Groups["source"].Value)) { Out(match, second, true, false); return; }
                match = PetDot.Match(body); if (match.Success && pets.Contains(match.Groups["source"].Value)) { Out(match, second, true, true); return; }
            }
            // The death is logged with zero amount; the ability text names the penalty but no time
            // is added here.
            match = Death.Match(body); if (match.Success) { Event(second, "Death", match.Groups["source"].Value, "You", "+30 second penalty", 0, false); return; }
            if (body.StartsWith("You have gained a level! Welcome to level ") && body.EndsWith("!")) { Event(second, "Level-up", "You", "You", body, 0, false); return; }
            // Substring(15) strips the 15-character "You have slain " prefix, so "You have slain a
            // rat!" yields target "a rat".
            if (body.StartsWith("You have slain ", StringComparison.Ordinal) && body.EndsWith("!")) { Kills++; Event(second, "Kill", "You", body.Substring(15).TrimEnd('!'), "Killing blow", 0, false); }
        }
    }

    public sealed class LevelPoint { public DateTime At; public int Level; public bool FromLog; }
    public sealed class LevelSegment { public int Level { get; set; } public int Seconds { get; set; } public bool FromLog { get; set; } }

    public static class Rules {
        /// <summary>
        /// Run treats any other RuleVersion as legacy and shows no score for it.
        /// </summary>
        public const string Version = "legend-rating-v2";
        public const int DeathSeconds = 30, BasePoints = 2000, MotePoints = 25; public static readonly decimal PlatinumPoints = 0.5m;
        /// <summary>
        /// Case-folds the dungeon, so "The Plane of Fear" at tier 4 becomes "the plane of fear|D4".
        /// </summary>
        public static string BenchmarkKey(string dungeon, int tier) { return dungeon.ToLowerInvariant() + "|D" + tier; }
        /// <summary>
        /// Returns 2400 seconds for that one dungeon at tier 4 and 0 otherwise; 0 fails
        /// ValidBenchmark, so other cases need an explicit benchmark.
        /// </summary>
        public static int DefaultBenchmark(string dungeon, int tier) { return dungeon.Equals("The Plane of Fear", StringComparison.OrdinalIgnoreCase) && tier == 4 ? 60 * 40 : 0; }
        public static bool ValidBenchmark(int seconds) { return seconds >= 60 && seconds <= 86400; }
        /// <summary>
        /// Points scale inversely with time: a 2400-second benchmark cleared in 1200 adjusted
        /// seconds gives 2000 × 2400 / 1200 = 4000, and matching the benchmark gives exactly 2000.
        /// </summary>
        public static decimal Performance(int adjusted, int benchmark) { return adjusted <= 0 || !ValidBenchmark(benchmark) ? 0 : BasePoints * (decimal)benchmark / adjusted; }
        public static long Rating(int adjusted, int benchmark, LootTotals loot) {
            // Loot adds 25 per mote and 0.5 per platinum, e.g. 4000 + 3 motes + 101 platinum =
            // 4125.5, which rounds away from zero to 4126.
            decimal value = Performance(adjusted, benchmark) + (decimal)loot.Motes * MotePoints + loot.Platinum * PlatinumPoints;
            return (long)Math.Round(value, 0, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Level is clamped to 1..50 and each level below 50 is worth 2 percent: level 40 gives
        /// 0.2, level 1 gives 0.98, level 50 gives 0.
        /// </summary>
        public static double BonusRate(int level) { return Math.Max(0, 50 - Math.Max(1, Math.Min(50, level))) * 0.02; }
        /// <summary>
        /// The tiny epsilon keeps floating error from flooring an exact product, such as 1000 ×
        /// 0.2, down to 199.
        /// </summary>
        public static int BonusSeconds(int elapsed, int level) { return (int)Math.Floor(elapsed * BonusRate(level) + 0.0000001); }
        /// <summary>
        /// Integer form of the same rule over segments: 600 s at level 40 plus 300 s at 45 gives
        /// (600×10×2 + 300×5×2)/100 = 150. Levels above 50 add nothing, and truncation happens once
        /// after the sum.
        /// </summary>
        public static int BonusSeconds(IEnumerable<LevelSegment> segments) { return (int)(segments.Sum(s => (long)s.Seconds * Math.Max(0, 50 - s.Level) * 2) / 100); }
        /// <summary>
        /// Gives one segment per level point, lasting until the next point or end, whichever is
        /// earlier.
        /// </summary>
        public static List<LevelSegment> Segments(Attempt attempt, DateTime end) {
            var result = new List<LevelSegment>();
            for (int i = 0; i < attempt.Levels.Count; i++) {
                var point = attempt.Levels[i];
                var until = i + 1 < attempt.Levels.Count ? attempt.Levels[i + 1].At : end;
                if (until > end) until = end;
                // Spans are truncated to whole seconds; out-of-order points or points at or after
                // end give zero and are omitted.
                int seconds = Math.Max(0, (int)(until - point.At).TotalSeconds);
                if (seconds > 0) result.Add(new LevelSegment { Level = point.Level, Seconds = seconds, FromLog = point.FromLog });
            }
            return result;
        }
        /// <summary>
        /// Negative input shows as 00:00; hours are unpadded, so 3725 becomes 1:02:05.
        /// </summary>
        public static string Time(int seconds) { seconds = Math.Max(0, seconds); return seconds < 3600 ? string.Format("{0:00}:{1:00}", seconds / 60, seconds % 60) : string.Format("{0}:{1:00}:{2:00}", seconds / 3600, (seconds / 60) % 60, seconds % 60); }
        public static string Stamp(DateTime time) { return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
        /// </summary>
        public static string Hash(string value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant(); }
    }
}
