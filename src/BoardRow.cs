/*
 * Wraps a Run as a display row: most columns pass straight through from the run, and a rank and a
 * benchmark flag are added that can override its status.
 */
namespace IAmLegend
{
    public sealed class BoardRow
    {
        public Run Run { get; set; }
        public string Rank { get; set; }
        public string Player { get { return Run.Player; } }
        public string LevelLabel { get { return Run.LevelLabel; } }
        public string RawTime { get { return Run.RawTime; } }
        public int Deaths { get { return Run.Deaths; } }
        public string LevelBonus { get { return Run.LevelBonus; } }
        public string Score { get { return Run.Score; } }
        public string AdjustedTime { get { return Run.AdjustedTime; } }
        public int Motes { get { return Run.Loot == null ? 0 : Run.Loot.Motes; } }
        /// <summary>
        /// Without loot, this shows an em dash. N2 gives two decimals, so 1234.5 becomes 1,234.50
        /// under en-US formatting.
        /// </summary>
        public string Platinum { get { return Run.Loot == null ? "—" : Run.Loot.Platinum.ToString("N2"); } }
        public bool MatchingBenchmark { get; set; }
        /// <summary>
        /// An eligible run whose benchmark does not match reports "Different benchmark". Otherwise
        /// the run's own status shows.
        /// </summary>
        public string Status { get { return Run.Eligible && !MatchingBenchmark ? "Different benchmark" : Run.Status; } }
    }
}
