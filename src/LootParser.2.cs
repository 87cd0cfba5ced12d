/*
 * Turns one chat line into a LootEvent, or null when it is not loot, by trying fixed patterns in
 * order: coin receipt, motes, auto-sale, then any other Reward Chest loot. Coin text is written as
 * comma-grouped numbers with units, and Copper sums it into copper. A -1 from Copper makes that
 * pattern fail and parsing moves on.
 */
using System.Text.RegularExpressions;

namespace IAmLegend
{
    public static class LootParser
    {
        private const string Money = @"(?:[0-9,]+ (?:platinum|gold|silver|copper)(?:, | and )?)+";
        private static readonly Regex Coin = new Regex("^You receive (?<coins>" + Money + ") from the corpse\\.$", RegexOptions.Compiled);
        private static readonly Regex Sale = new Regex("^You looted .+ from (?<source>Reward Chest|.+'s corpse) and sold it for (?<coins>" + Money + "|free)\\.$", RegexOptions.Compiled);
        private static readonly Regex Mote = new Regex(@"^(?:You looted |--You have looted )(?<quantity>a|an|[0-9]+) (?<kind>Motes? of [A-Za-z ]+?) from (?<source>Reward Chest|.+'s corpse)(?: and stored it in your currency\.?|\.--)$", RegexOptions.Compiled);
        private static readonly Regex Chest = new Regex(@"^(?:You looted |--You have looted ).+ from Reward Chest(?: and .+| to create .+|\.--)$", RegexOptions.Compiled);
        private static readonly Regex Amount = new Regex("(?<n>[0-9,]+) (?<unit>platinum|gold|silver|copper)", RegexOptions.Compiled);

        /// <summary>
        /// Sums every number-and-unit pair, weighting platinum 1000, gold 100, silver 10 and copper
        /// 1. For example, "1,234 gold and 5 silver" gives 123400 + 50 = 123450. Text with no
        /// pairs, such as "free", gives 0. Returns -1 when a number fails to parse or exceeds one
        /// billion.
        /// </summary>
        private static long Copper(string text)
        {
            long total = 0;
            foreach (Match m in Amount.Matches(text))
            {
                long n;
                if (!long.TryParse(m.Groups["n"].Value.Replace(",", ""), out n) || n > 1000000000L) return -1;
                string unit = m.Groups["unit"].Value;
                total += n * (unit == "platinum" ? 1000 : unit == "gold" ? 100 : unit == "silver" ? 10 : 1);
            }
            return total;
        }

        public static LootEvent Parse(string body)
        {
            if (body.StartsWith("You receive ", System.StringComparison.Ordinal))
            {
                Match m = Coin.Match(body);
                if (m.Success)
                {
                    long copper = Copper(m.Groups["coins"].Value);
                    if (copper >= 0) return new LootEvent { Kind = "coin", Source = "corpse", Copper = copper };
                }
            }
            // A failed coin match also lands here, and because the line starts with "You receive "
            // it returns null.
            if (!body.StartsWith("You looted ", System.StringComparison.Ordinal) &&
                !body.StartsWith("--You have looted ", System.StringComparison.Ordinal)) return null;

            // Motes are tried before Sale and Chest because a chest mote line also matches Chest
            // and would be counted as a plain item.
            Match motes = Mote.Match(body);
            if (motes.Success)
            {
                string q = motes.Groups["quantity"].Value;
                int count = 1;
                // "a" and "an" keep count at 1. Numeric quantities outside 1..10000 reject the
                // whole line instead of falling through to the later patterns.
                if (q != "a" && q != "an" && (!int.TryParse(q, out count) || count < 1 || count > 10000)) return null;
                return new LootEvent { Kind = "mote", Source = motes.Groups["source"].Value, Quantity = count,
                    MoteType = motes.Groups["kind"].Value.Replace("Motes of", "Mote of") };
            }
            Match sale = Sale.Match(body);
            if (sale.Success)
            {
                long copper = Copper(sale.Groups["coins"].Value);
                if (copper >= 0) return new LootEvent { Kind = "sale", Source = sale.Groups["source"].Value, Copper = copper };
            }
            // Any other Reward Chest loot becomes an item event with no amount, so the chest is
            // still noted.
            if (Chest.IsMatch(body)) return new LootEvent { Kind = "item", Source = "Reward Chest" };
            return null;
        }
    }
}
