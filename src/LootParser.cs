/*
 * Turns single chat-log message bodies into loot events and sums them into per-run totals.
 * LootParser.Parse tests a body against fixed patterns for corpse coin, auto-sold loot, motes and
 * other Reward Chest items, and gives back a LootEvent or null. Each event is then passed to
 * LootTotals.Add, which files it under the late counters or the regular ones. SameAs lets a caller
 * check whether two totals hold the same counts, coin and mote-type breakdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace IAmLegend {
    /// <summary>
    /// Kind is one of "coin", "sale", "mote" or "item" as set by Parse; Copper is filled only for
    /// coin and sale, Quantity and MoteType only for motes.
    /// </summary>
    public sealed class LootEvent {
        public string Kind, Source, MoteType;
        public int Quantity;
        public long Copper;
    }

    public sealed class LootTotals {
        public int RegularMotes { get; set; }
        public int ChestMotes { get; set; }
        public Dictionary<string, int> MoteTypes { get; set; }
        public long CoinCopper { get; set; }
        public long AutoSaleCopper { get; set; }
        public int LateMotes { get; set; }
        public long LateCoinCopper { get; set; }
        public long LateAutoSaleCopper { get; set; }
        public bool ChestSeen { get; set; }

        public LootTotals() { MoteTypes = new Dictionary<string, int>(); }
        [System.Web.Script.Serialization.ScriptIgnore]
        public int Motes { get { return RegularMotes + ChestMotes; } }
        [System.Web.Script.Serialization.ScriptIgnore]
        public decimal Platinum { get { return CoinCopper / 1000m; } }
        [System.Web.Script.Serialization.ScriptIgnore]
        public string TypesLabel { get { return string.Join("; ", MoteTypes.OrderBy(k => k.Key).Select(k => k.Key + ": " + k.Value)); } }

        /// <summary>
        /// Late events only raise the three late counters and return early, so they never set
        /// ChestSeen or touch MoteTypes; "item" events only matter through ChestSeen.
        /// </summary>
        public void Add(LootEvent value, bool late) {
            if (late) {
                if (value.Kind == "mote") LateMotes += value.Quantity;
                if (value.Kind == "coin") LateCoinCopper += value.Copper;
                if (value.Kind == "sale") LateAutoSaleCopper += value.Copper;
                return;
            }
            if (value.Source == "Reward Chest") ChestSeen = true;
            if (value.Kind == "coin") CoinCopper += value.Copper;
            if (value.Kind == "sale") AutoSaleCopper += value.Copper;
            if (value.Kind == "mote") {
                if (value.Source == "Reward Chest") ChestMotes += value.Quantity; else RegularMotes += value.Quantity;
                // Seeds a missing mote type at zero so the next line can add to it.
                if (!MoteTypes.ContainsKey(value.MoteType)) MoteTypes[value.MoteType] = 0;
                MoteTypes[value.MoteType] += value.Quantity;
            }
        }

        /// <summary>
        /// Compares every counter plus the mote-type map entry by entry, so two maps with equal
        /// pairs in any order count as the same.
        /// </summary>
        public bool SameAs(LootTotals other) {
            return other != null && RegularMotes == other.RegularMotes && ChestMotes == other.ChestMotes && CoinCopper == other.CoinCopper && AutoSaleCopper == other.AutoSaleCopper && LateMotes == other.LateMotes && LateCoinCopper == other.LateCoinCopper && LateAutoSaleCopper == other.LateAutoSaleCopper && ChestSeen == other.ChestSeen
                && other.MoteTypes != null && MoteTypes.Count == other.MoteTypes.Count
                && MoteTypes.All(k => other.MoteTypes.ContainsKey(k.Key) && other.MoteTypes[k.Key] == k.Value);
        }
    }

    public static class LootParser {
        static readonly Regex Coin = new Regex("^You receive (?<coins>" + Money + ") from the corpse\\.$", RegexOptions.Compiled);
        static readonly Regex Sale = new Regex("^You looted .+ from (?<source>Reward Chest|.+'s corpse) and sold it for (?<coins>" + Money + "|free)\\.$", RegexOptions.Compiled);
        /// <summary>
        /// Takes either the "You looted" form or the "--You have looted ...--" form, with a count
        /// that is "a", "an" or digits, and a source of Reward Chest or a named corpse.
        /// </summary>
        static readonly Regex Mote = new Regex("^(?:You looted |--You have looted )(?<quantity>a|an|[0-9]+) (?<kind>Motes? of [A-Za-z ]+?) from (?<source>Reward Chest|.+'s corpse)(?: and stored it in your currency\\.?|\\.--)$", RegexOptions.Compiled);
        /// <summary>
        /// Catches any other Reward Chest loot line so the chest still counts as seen even when no
        /// motes or coin come with it.
        /// </summary>
        static readonly Regex Chest = new Regex("^(?:You looted |--You have looted ).+ from Reward Chest(?: and .+| to create .+|\\.--)$", RegexOptions.Compiled);
        static readonly Regex Amount = new Regex("(?<n>[0-9,]+) (?<unit>platinum|gold|silver|copper)", RegexOptions.Compiled);
        /// <summary>
        /// A const, so it is already set when the static regexes above are built; it matches lists
        /// such as "1 platinum, 2 gold and 3 copper".
        /// </summary>
        const string Money = @"(?:[0-9,]+ (?:platinum|gold|silver|copper)(?:, | and )?)+";
        /// <summary>
        /// Sums every amount found in the text in copper, for example 1 platinum, 2 gold and 3
        /// copper gives 1000 + 200 + 3 = 1203; it returns -1 if a number won't parse or is above
        /// one billion.
        /// </summary>
        static long Copper(string text) {
            long total = 0;
            foreach (Match match in Amount.Matches(text)) {
                long n;
                if (!long.TryParse(match.Groups["n"].Value.Replace(",", ""), out n) || n > 1000000000L) return -1;
                var unit = match.Groups["unit"].Value;
                total += n * (unit == "platinum" ? 1000 : unit == "gold" ? 100 : unit == "silver" ? 10 : 1);
            }
            return total;
        }

        /// <summary>
        /// Coin lines are tried first; any other body must start with one of the two looted
        /// prefixes, and among those a mote match wins over a sale match, with the chest match
        /// last.
        /// </summary>
        public static LootEvent Parse(string body) {
            if (body.StartsWith("You receive ", StringComparison.Ordinal)) {
                var coin = Coin.Match(body);
                long c;
                if (coin.Success && (c = Copper(coin.Groups["coins"].Value)) >= 0) return new LootEvent { Kind = "coin", Source = "corpse", Copper = c };
            }
            if (!body.StartsWith("You looted ", StringComparison.Ordinal) && !body.StartsWith("--You have looted ", StringComparison.Ordinal)) return null;
            var mote = Mote.Match(body);
            if (mote.Success) {
                var quantity = mote.Groups["quantity"].Value; var q = 1;
                // "a" and "an" keep q at 1; digit counts outside 1 to 10000 throw out the whole
                // line.
                if (quantity != "a" && quantity != "an" && (!int.TryParse(quantity, out q) || q < 1 || q > 10000)) return null;
                // Plural names are folded into the singular form so "Motes of X" and "Mote of X"
                // add up under one key.
                return new LootEvent { Kind = "mote", Source = mote.Groups["source"].Value, Quantity = q, MoteType = mote.Groups["kind"].Value.Replace("Motes of", "Mote of") };
            }
            var sale = Sale.Match(body);
            if (sale.Success) {
                // A "free" sale has no amounts, so Copper returns 0 and the event is still
                // recorded.
                var c = Copper(sale.Groups["coins"].Value);
                if (c >= 0) return new LootEvent { Kind = "sale", Source = sale.Groups["source"].Value, Copper = c };
            }
            return Chest.IsMatch(body) ? new LootEvent { Kind = "item", Source = "Reward Chest" } : null;
        }
    }
}
