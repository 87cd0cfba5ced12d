/*
 * Holds the fixed raid zone and boss lists with helpers that read zone names, instance suffixes
 * and kill messages, plus a renderer for a shareable result image. Raids maps a zone to its boss
 * by array position, gives the bracket label, and finds boss kills in two message forms.
 * ReportCard builds a fixed 1200 by 800 WPF layout from a Run and optional CombatStats, and Save
 * lays it out and writes it to disk as a JPEG. Where combat data is null, each combat figure shows
 * a dash.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IAmLegend {
    /// <summary>
    /// Zones and Bosses are parallel arrays: the zone at an index is fought for the boss at the
    /// same index, so both must be kept in the same order.
    /// </summary>
    public static class Raids {
        public static readonly string[] Zones = {
            "The Plane of Fear",
            "The Plane of Hate",
            "The Ruins of Old Paineel",
            "Kedge Keep",
            "Permafrost Keep",
            "Nagafen's Lair"
        };

        public static readonly string[] Bosses = {
            "Cazic-Thule",
            "Innoruuk, the Prince of Hate",
            "Master Yael",
            "Phinigel Autropos",
            "Lady Vox",
            "Lord Nagafen"
        };

        /// <summary>
        /// The zone lookup ignores case; an unknown zone gives null.
        /// </summary>
        public static string Boss(string zone) {
            int index = Array.FindIndex(Zones, z => z.Equals(zone, StringComparison.OrdinalIgnoreCase));
            return index < 0 ? null : Bosses[index];
        }

        public static string Bracket(string boss) {
            // Only the second boss gets a shorter label, so "Innoruuk, the Prince of Hate" becomes
            // "Innoruuk (Raid)" and the others keep their full name.
            return (boss == Bosses[1] ? "Innoruuk" : boss) + " (Raid)";
        }

        public static bool IsInstance(string raw) {
            // True for names ending in " - Solo", " - Group" or " - Raid", optionally followed by
            // a number and a parenthesised tag, such as " - Raid 2 (x)".
            return Regex.IsMatch(raw, @" - (?:Solo|Group|Raid)(?: \d+ \([^)]+\))?$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Tries the first-person kill message first, then the message naming another killer, whose
        /// name must begin with a letter.
        /// </summary>
        public static string Killed(string body) {
            var match = Regex.Match(body, "^You have slain (.+)!$");
            if (!match.Success) {
                match = Regex.Match(body, "^(.+) has been slain by [A-Za-z][A-Za-z'-]*!$");
            }
            // A name counts only if it equals a listed boss exactly, case included; other kills
            // give null.
            return match.Success && Array.Exists(Bosses, boss => boss == match.Groups[1].Value) ? match.Groups[1].Value : null;
        }
    }

    public static class ReportCard {
        static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(50, 31, 18));
        public static FontFamily HeadingFont = new FontFamily("Georgia");
        public static FontFamily LabelFont = new FontFamily("Georgia");

        static TextBlock Text(string text, double size, bool bold = false) {
            // Sizes of 34 and up use HeadingFont and smaller ones LabelFont, so swapping either
            // font changes only that group.
            return new TextBlock { Text = text, FontFamily = size >= 34 ? HeadingFont : LabelFont, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Foreground = Ink, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(3) };
        }

        /// <summary>
        /// A stat is a bold 27-point value stacked above a 13-point label.
        /// </summary>
        static StackPanel Stat(string label, string value) {
            var panel = new StackPanel { Margin = new Thickness(3, 6, 3, 6) };
            panel.Children.Add(Text(value, 27, true));
            panel.Children.Add(Text(label, 13));
            return panel;
        }

        public static Grid Create(Run run, CombatStats combat) {
            var grid = new Grid { Width = 1200, Height = 800, Background = Brushes.Black };
            var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("report-scroll.png");
            try {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, which is why the resource stream
                // can be disposed in the finally block.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                grid.Children.Add(new Image { Source = image, Stretch = Stretch.Fill, IsHitTestVisible = false });
            } finally {
                if (stream != null) stream.Dispose();
            }

            var panel = new StackPanel { Margin = new Thickness(140, 115, 140, 100) };
            grid.Children.Add(panel);
            panel.Children.Add(Text("WITTY WAYPOINT  /  I AM LEGEND", 16, true));
            panel.Children.Add(Text(run.RaidBoss == null ? "Dungeon conquered" : "Raid boss defeated", 34, true));
            panel.Children.Add(Text(run.Player + "  ·  " + run.Server + "  /  " + run.Dungeon + "  /  " + run.Bracket, 19));
            panel.Children.Add(Text(run.Score, 70, true));
            panel.Children.Add(Text("LEGEND RATING  ·  " + run.Status + (run.Eligible ? "" : "  ·  UNRANKED"), 15, true));
            // Four columns by three rows fits exactly the twelve Stat calls below, so adding one
            // means changing Rows or Columns.
            var stats = new UniformGrid { Columns = 4, Rows = 3, Margin = new Thickness(0, 10, 0, 8) };
            // Formats a combat figure with thousands separators, or a dash when there is no combat
            // data, whatever value is passed.
            Func<long, string> n = value => combat == null ? "—" : value.ToString("N0");
            stats.Children.Add(Stat("ELAPSED TIME", run.RawTime));
            // Total damage over the whole run, with elapsed seconds clamped to at least 1; for
            // example 36,000 damage over 600 seconds shows 60.0.
            stats.Children.Add(Stat("COMBINED RUN DPS", combat == null ? "—" : ((double)combat.TotalDamage / Math.Max(1, run.ElapsedSeconds)).ToString("N1")));
            stats.Children.Add(Stat("RECORDED KILLS", n(combat == null ? 0 : combat.Kills)));
            stats.Children.Add(Stat("PLAYER DEATHS", run.Deaths.ToString()));
            stats.Children.Add(Stat("PERSONAL DAMAGE", n(combat == null ? 0 : combat.Damage)));
            stats.Children.Add(Stat("RECOGNIZED PET DAMAGE", n(combat == null ? 0 : combat.PetDamage)));
            stats.Children.Add(Stat("DAMAGE TAKEN", n(combat == null ? 0 : combat.DamageTaken)));
            stats.Children.Add(Stat("HEALING CAST", n(combat == null ? 0 : combat.Healing)));
            stats.Children.Add(Stat("ADJUSTED TIME", run.AdjustedTime));
            stats.Children.Add(Stat("SCORED MOTES", (run.Loot ?? new LootTotals()).Motes.ToString()));
            stats.Children.Add(Stat("SCORED PLATINUM", (run.Loot ?? new LootTotals()).Platinum.ToString("N2")));
            // The largest hit is the highest MaxHit across all sources; no sources gives 0.
            stats.Children.Add(Stat("LARGEST HIT", n(combat == null || combat.Sources.Count == 0 ? 0 : combat.Sources.Values.Max(s => s.MaxHit))));
            panel.Children.Add(stats);
            panel.Children.Add(Text(string.Format("{0:N1} time + {1:N0} mote + {2:N1} coin points  ·  {3} benchmark", run.TimePoints, run.MotePoints, run.CoinPoints, Rules.Time(run.BenchmarkSeconds)), 15, true));
            panel.Children.Add(Text("Finished " + run.Finished + "  ·  Level " + run.LevelLabel + "  ·  " + run.LevelBonus + " level bonus  ·  " + run.Penalty + " death penalty", 13));
            panel.Children.Add(Text(combat == null ? "Combat data unavailable in this shared result. Import the original log for combat statistics." : "DPS = personal + recognized pet damage / full run time. Kills = recorded personal and recognized-pet killing blows.", 13));
            // A recorded issue takes priority, then an open loot window, and only otherwise the
            // standard log-backed note.
            panel.Children.Add(Text(!String.IsNullOrEmpty(run.Issue) ? "Review: " + run.Issue : !run.LootClosed ? "Reward collection is open. This is a snapshot; keep watching through loot and departure." : "Log-backed result with player declarations. Filtered or missing log events cannot be reconstructed.", 13));
            return grid;
        }

        public static void Save(string path, Run run, CombatStats combat) {
            var grid = Create(run, combat);
            grid.Measure(new Size(1200, 800));
            grid.Arrange(new Rect(0, 0, 1200, 800));
            grid.UpdateLayout();
            // The layout is measured at 1200 by 800 units and drawn at 144 DPI, and 1200 × 144 /
            // 96 = 1800, so the 1800 by 1200 bitmap holds the whole card at one and a half times
            // scale.
            var bitmap = new RenderTargetBitmap(1800, 1200, 144, 144, PixelFormats.Pbgra32);
            bitmap.Render(grid);
            var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = System.IO.File.Create(path)) encoder.Save(stream);
        }
    }
}
