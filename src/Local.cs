/*
 * Holds the mutable state gathered during an attempt and the Run record that stores a result and
 * derives its scoring and display values. Run's ScriptIgnore members are recomputed through Rules
 * on every read, so serialized runs carry raw fields such as elapsed time, deaths, level segments,
 * benchmark and loot, but not derived values or Combat.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace IAmLegend {
    public sealed class Attempt {
        /// <summary>
        /// Difficulty starts at -1, outside the 0 to 4 range that Run.Eligible accepts.
        /// </summary>
        public string Dungeon, Instance, ZoneName, RaidBoss; public DateTime Created; public DateTime? Started; public int Deaths; public bool SoloLabelSeen, SoloDeclared; public int Level, DeclaredLevel; public bool LevelFromLog; public int BenchmarkSeconds, CrawlBenchmark; public int Difficulty = -1;
        public CombatStats Combat = new CombatStats();
        public List<LevelPoint> Levels = new List<LevelPoint>(); public string Issue = "", CurrentZone = "";
        public List<string> Evidence = new List<string>();
        public LootTotals Loot = new LootTotals();
    }
    public sealed class Run {
        public string Id { get; set; } public string RuleVersion { get; set; } public string Player { get; set; } public string Server { get; set; } public string Dungeon { get; set; } public string RaidBoss { get; set; } public string Instance { get; set; } public int Difficulty { get; set; } public string Started { get; set; } public string Finished { get; set; } public int ElapsedSeconds { get; set; } public int Deaths { get; set; } public int Level { get; set; } public int DeclaredLevel { get; set; } public bool LevelFromLog { get; set; } [ScriptIgnore] public CombatStats Combat { get; set; } public List<LevelSegment> LevelSegments { get; set; } public bool SoloDeclared { get; set; } public bool SoloLabelSeen { get; set; } public string Issue { get; set; } public string Origin { get; set; } public List<string> Evidence { get; set; } public int BenchmarkSeconds { get; set; } public LootTotals Loot { get; set; } public bool LootClosed { get; set; }
        /// <summary>
        /// The properties below still guard against Loot being set to null later.
        /// </summary>
        public Run() { Loot = new LootTotals(); }
        [ScriptIgnore] public int PenaltySeconds { get { return Deaths * Rules.DeathSeconds; } }
        [ScriptIgnore] public int LevelBonusSeconds { get { return LevelSegments == null ? 0 : Rules.BonusSeconds(LevelSegments); } }
        [ScriptIgnore] public string LevelBonus { get { return "−" + Rules.Time(LevelBonusSeconds); } }
        /// <summary>
        /// Shows the first segment's level and the final Level, e.g. "38→40 · log", or just "40 ·
        /// declared" when they match or there are no segments.
        /// </summary>
        [ScriptIgnore] public string LevelLabel { get { int start = LevelSegments != null && LevelSegments.Count > 0 ? LevelSegments[0].Level : Level; return (start == Level ? Level.ToString() : start + "→" + Level) + (LevelFromLog ? " · log" : " · declared"); } }
        /// <summary>
        /// Example: 1800 elapsed, 150 bonus seconds and 2 deaths give 1800 − 150 + 60 = 1710.
        /// </summary>
        [ScriptIgnore] public int AdjustedSeconds { get { return ElapsedSeconds - LevelBonusSeconds + PenaltySeconds; } }
        [ScriptIgnore] public bool Eligible { get { return SoloDeclared && Level >= 1 && Level <= 50 && AdjustedSeconds > 0 && string.IsNullOrEmpty(Issue) && Difficulty >= 0 && Difficulty <= 4 && RuleVersion == Rules.Version && Rules.ValidBenchmark(BenchmarkSeconds); } }
        [ScriptIgnore] public string Bracket { get { return "D" + Difficulty; } }
        [ScriptIgnore] public string RawTime { get { return Rules.Time(ElapsedSeconds); } }
        [ScriptIgnore] public string Penalty { get { return "+" + Rules.Time(PenaltySeconds); } }
        [ScriptIgnore] public string AdjustedTime { get { return Rules.Time(AdjustedSeconds); } }
        [ScriptIgnore] public decimal TimePoints { get { return Rules.Performance(AdjustedSeconds, BenchmarkSeconds); } }
        [ScriptIgnore] public decimal MotePoints { get { return (Loot ?? new LootTotals()).Motes * Rules.MotePoints; } }
        [ScriptIgnore] public decimal CoinPoints { get { return (Loot ?? new LootTotals()).Platinum * Rules.PlatinumPoints; } }
        [ScriptIgnore] public long Rating { get { return Rules.Rating(AdjustedSeconds, BenchmarkSeconds, Loot ?? new LootTotals()); } }
        /// <summary>
        /// Shows a dash for legacy runs or an invalid benchmark, but ignores Issue and
        /// SoloDeclared.
        /// </summary>
        [ScriptIgnore] public string Score { get { return RuleVersion != Rules.Version || !Rules.ValidBenchmark(BenchmarkSeconds) ? "—" : Rating.ToString("N0"); } }
        /// <summary>
        /// Checks run in order, so a legacy run reports that first even with an issue; LootClosed
        /// only chooses between the last two labels.
        /// </summary>
        [ScriptIgnore] public string Status { get { return RuleVersion != Rules.Version ? "Legacy · reimport log" : !string.IsNullOrEmpty(Issue) ? "Review needed" : !SoloDeclared ? "Solo not declared" : !Rules.ValidBenchmark(BenchmarkSeconds) ? "Set benchmark" : LootClosed ? "Logged finish" : "Reward totals open"; } }
        /// <summary>
        /// Uses the current culture; unparseable text is shown as stored.
        /// </summary>
        [ScriptIgnore] public string DateLabel { get { DateTime value; return DateTime.TryParse(Started, out value) ? value.ToString("MMM d · HH:mm") : Started; } }
    }
}
