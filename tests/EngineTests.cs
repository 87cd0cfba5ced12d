/*
 * Checks RaceEngine against the scripted crawl log Log.Crawl, fed line by line through Log.Feed,
 * which collects the runs the engine returns. Engine builds a solo engine with level 40 declared.
 * Crawl splices extra lines in after the eighth crawl line, inside the dungeon, and expects
 * exactly one run back. The tests cover refused attempts, irregular runs, time adjustment, late
 * loot, a crawl begun in a raid zone with replay of its evidence, and combat counting.
 */
using System.Linq;
using Xunit;

namespace IAmLegend.Tests {
    public class EngineTests {
        /// <summary>
        /// No benchmark lookup is given, yet the raid-zone test still finds 2400 seconds on this
        /// crawl.
        /// </summary>
        static RaceEngine Engine() {
            return new RaceEngine("Aldric", "Testserver", true, 40);
        }

        static Run Crawl(params string[] extra) {
            return Log.Feed(Engine(), Log.Crawl.Take(8).Concat(extra).Concat(Log.Crawl.Skip(8))).Single();
        }

        [Fact]
        public void AttemptsWithoutAFreshEntryGiveNoRun() {
            var engine = Engine();
            Assert.Empty(Log.Feed(engine, Log.Crawl.Take(3).Concat(new[] { Log.At(30, "Player Zed creating instance The Plane of Fear - Solo 4 (Legendary) 555."), Log.Crawl[10] })));
            Assert.StartsWith("Another player", engine.Notice);
            // Creating one's own instance without entering it is not a fresh entry, so the
            // completion that follows is refused as well.
            Assert.Empty(Log.Feed(engine, new[] { Log.At(1500, "Player Aldric creating instance Kedge Keep 556."), Log.At(1510, "You have completed the Dungeon Crawl and earned reward loot!") }));
            Assert.StartsWith("Completion found without a fresh entry", engine.Notice);
        }

        /// <summary>
        /// Each irregular line still yields a run, but that run is never eligible; the backwards
        /// case uses second 50, which is earlier than the crawl line it follows.
        /// </summary>
        [Theory]
        [InlineData(100, "You have entered The Plane of Fear - Group 4 (Legendary).", "A group or raid instance label")]
        [InlineData(100, "You have entered The Plane of Fear - Solo 5 (Legendary).", "Difficulty is outside")]
        [InlineData(100, "You have gained a level! Welcome to level 43!", "A level-up conflicts")]
        [InlineData(100, "You have lost a level.", "A level loss")]
        [InlineData(50, "You slash a fear golem for 5 points of damage.", "Log timestamps moved backwards")]
        public void IrregularAttemptsAreKeptForReview(int second, string body, string issue) {
            var run = Crawl(Log.At(second, body));
            Assert.StartsWith(issue, run.Issue);
            Assert.False(run.Eligible);
            Assert.Equal("Review needed", run.Status);
        }

        [Fact]
        public void DeathsAndLevelUpsAdjustTheTime() {
            // The 1425 seconds split as 250 at level 41 and 1175 at 42; 250 × 9 + 1175 × 8 =
            // 11650, and 11650 / 50 = 233, the same arithmetic that gives 150 in RulesTests. The
            // crawl already holds one death (adjusted 20:22 is 1425 − 233 + 30), so this second
            // death brings the added time to 60.
            var run = Crawl(Log.At(100, "You have been slain by a fear golem!"));
            Assert.Equal(1425, run.ElapsedSeconds);
            Assert.Equal(new[] { 41, 42 }, run.LevelSegments.Select(s => s.Level));
            Assert.Equal(new[] { 250, 1175 }, run.LevelSegments.Select(s => s.Seconds));
            Assert.Equal(233, run.LevelBonusSeconds);
            Assert.Equal(1425 - 233 + 60, run.AdjustedSeconds);
            Assert.True(run.Eligible);
        }

        [Fact]
        public void LootAfterTheFinishCountsLateButChestLootAndFinishCoinDoNot() {
            var engine = Engine();
            var run = Log.Feed(engine, Log.Crawl.Take(11)).Single();
            // The 2 platinum at 1450 is the late coin, 2000 copper; the corpse mote is late; the
            // chest item's 4-gold sale becomes 400 auto-sale copper and marks the chest as seen;
            // and the loading screen closes the totals.
            Log.Feed(engine, new[] {
                Log.At(1445, "You receive 1 platinum from the corpse."),
                Log.At(1450, "You receive 2 platinum from the corpse."),
                Log.At(1451, "You looted a Mote of Fear from a ghoul's corpse and stored it in your currency."),
                Log.At(1452, "You looted a Fear Shard from Reward Chest and sold it for 4 gold."),
                Log.At(1453, "LOADING, PLEASE WAIT..."),
                Log.At(1454, "You receive 8 platinum from the corpse.")
            });
            Assert.Equal(8000, run.Loot.CoinCopper);
            Assert.Equal(2000, run.Loot.LateCoinCopper);
            Assert.Equal(1, run.Loot.LateMotes);
            Assert.Equal(1, run.Loot.Motes);
            Assert.Equal(400, run.Loot.AutoSaleCopper);
            Assert.True(run.Loot.ChestSeen);
            Assert.True(run.LootClosed);
        }

        [Fact]
        public void ACrawlInARaidZoneKeepsItsDungeonAndReplaysToTheSameRun() {
            var engine = Engine();
            Log.Feed(engine, Log.Crawl.Take(3));
            Assert.Equal("Cazic-Thule (Raid)", engine.Active.Dungeon);
            // After three lines the attempt sits in the raid zone, but the finished run takes the
            // crawl's dungeon and has no raid boss.
            var run = Log.Feed(engine, Log.Crawl.Skip(3)).Single();
            Assert.Equal("The Plane of Fear", run.Dungeon);
            Assert.Null(run.RaidBoss);
            Assert.Equal(2400, run.BenchmarkSeconds);
            // Replaying the stored Evidence in a fresh engine with the same benchmark must rebuild
            // the same Id, equal loot and closed totals; import verification depends on this.
            var replayed = Log.Feed(new RaceEngine("Aldric", "Testserver", true, 40, (dungeon, tier) => 2400), run.Evidence).Single();
            Assert.Equal(run.Id, replayed.Id);
            Assert.True(replayed.Loot.SameAs(run.Loot));
            Assert.True(replayed.LootClosed);
        }

        [Fact]
        public void CombatCountsEachKindOfLineInsideTheDungeon() {
            // Your damage is 120 from the crawl + 100 + 10 = 230. The pet's 40 before its
            // following line and the other actor's 40 are not pet damage, which leaves 60. Damage
            // taken is 45 + 30 + 7 = 82. A quoted dodge inside a tell is not counted. The
            // self-heal counts as both cast and received. The rat fight sums to 100 + 20 + 5 + 60
            // = 185, and the bat opens a third fight that holds the death.
            var combat = Crawl(
                Log.At(100, "Bob tells you, 'a rat tries to bite YOU, but YOU dodge!'"),
                Log.At(101, "You slash a rat for 100 points of damage. (Critical)"),
                Log.At(102, "a rat has taken 20 damage from your Poison Bolt."),
                Log.At(103, "a rat is pierced by YOUR thorns for 5 points of non-melee damage."),
                Log.At(104, "a rat bites YOU for 30 points of damage."),
                Log.At(105, "a rat tries to bite YOU, but YOU dodge!"),
                Log.At(106, "You were hit by non-melee for 7 points of damage."),
                Log.At(107, "You try to slash a rat, but miss!"),
                Log.At(108, "You healed yourself for 50 hit points by Minor Healing."),
                Log.At(109, "Bob bites a rat for 40 points of damage."),
                Log.At(110, "Bob says, 'Following you, Master.'"),
                Log.At(111, "Bob bites a rat for 60 points of damage."),
                Log.At(112, "Zed bites a rat for 40 points of damage."),
                Log.At(130, "You slash a bat for 10 points of damage."),
                Log.At(140, "You have been slain by a bat!")).Combat;
            // The crawl's own fight comes first: 120 given and 45 taken from a fear golem.
            Assert.Equal(new long[] { 230, 20, 5, 60 }, combat.Sources.Values.Select(s => s.Damage));
            Assert.Equal(60, combat.PetDamage);
            Assert.Equal(1, combat.Criticals);
            // The attack verb is kept as logged, so hits, bites and the dodged bite become
            // separate rows.
            Assert.Equal(new[] { "Melee / hits", "Melee / bites", "Melee / bite", "Non-melee (unattributed)" }, combat.IncomingSources.Values.Select(s => s.Attack));
            Assert.Equal(82, combat.DamageTaken);
            Assert.Equal(1, combat.Avoided);
            Assert.Equal(1, combat.Misses);
            Assert.Equal(50, combat.Healing);
            Assert.Equal(50, combat.HealingReceived);
            Assert.Equal(new long[] { 120, 185, 10 }, combat.Fights.Select(f => f.Damage));
            Assert.Equal(new[] { 0, 0, 1 }, combat.Fights.Select(f => f.Deaths));
        }
    }
}
