/*
 * Accumulates parsed loot events into running totals: coin and sale copper, regular and chest
 * motes with per-type counts, and a separate set of late counters. Add routes each event by its
 * Kind, Source and the late flag. SameAs compares two totals field by field, including the type
 * dictionary. Members marked ScriptIgnore are computed on read and left out of
 * JavaScriptSerializer output.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace IAmLegend
{
    public sealed class LootTotals
    {
        public int RegularMotes { get; set; }
        public int ChestMotes { get; set; }
        public Dictionary<string, int> MoteTypes { get; set; }
        public long CoinCopper { get; set; }
        public long AutoSaleCopper { get; set; }
        public int LateMotes { get; set; }
        public long LateCoinCopper { get; set; }
        public long LateAutoSaleCopper { get; set; }
        public bool ChestSeen { get; set; }

        public LootTotals()
        {
            MoteTypes = new Dictionary<string, int>();
        }

        [ScriptIgnore]
        public int Motes { get { return RegularMotes + ChestMotes; } }
        [ScriptIgnore]
        public decimal Platinum { get { return (decimal)CoinCopper / 1000m; } }
        [ScriptIgnore]
        public string TypesLabel
        {
            get
            {
                // Types are sorted by name so the label is stable, e.g. "Mote of A: 2; Mote of B:
                // 5".
                return string.Join("; ", MoteTypes.OrderBy(k => k.Key)
                    .Select(k => k.Key + ": " + k.Value).ToArray());
            }
        }

        public void Add(LootEvent value, bool late)
        {
            // Late events only touch the Late counters and never set ChestSeen or the per-type
            // counts. A late item event changes nothing.
            if (late)
            {
                if (value.Kind == "mote") LateMotes += value.Quantity;
                if (value.Kind == "coin") LateCoinCopper += value.Copper;
                if (value.Kind == "sale") LateAutoSaleCopper += value.Copper;
                return;
            }

            // Any non-late event from the chest, including an item event, marks the chest as seen.
            if (value.Source == "Reward Chest") ChestSeen = true;
            if (value.Kind == "coin") CoinCopper += value.Copper;
            if (value.Kind == "sale") AutoSaleCopper += value.Copper;
            if (value.Kind == "mote")
            {
                if (value.Source == "Reward Chest") ChestMotes += value.Quantity;
                else RegularMotes += value.Quantity;
                // A type's first sighting seeds 0 so the addition below can index it.
                if (!MoteTypes.ContainsKey(value.MoteType)) MoteTypes[value.MoteType] = 0;
                MoteTypes[value.MoteType] += value.Quantity;
            }
        }

        public bool SameAs(LootTotals other)
        {
            // With equal counts, requiring every key here to exist in other with the same value
            // means both dictionaries are identical regardless of order.
            return other != null &&
                RegularMotes == other.RegularMotes &&
                ChestMotes == other.ChestMotes &&
                CoinCopper == other.CoinCopper &&
                AutoSaleCopper == other.AutoSaleCopper &&
                LateMotes == other.LateMotes &&
                LateCoinCopper == other.LateCoinCopper &&
                LateAutoSaleCopper == other.LateAutoSaleCopper &&
                ChestSeen == other.ChestSeen &&
                other.MoteTypes != null && MoteTypes.Count == other.MoteTypes.Count &&
                MoteTypes.All(k => other.MoteTypes.ContainsKey(k.Key) && other.MoteTypes[k.Key] == k.Value);
        }
    }
}
