/*
 * Checks what happens when the ship lands under the run's debuff stacks. Level and round values
 * are scaled either by the plug-in's own patches or through factors it registers with
 * BaconGameRules. Player, time and weather effects follow their factors, and content gates hold
 * back enemies and traps until their card is in the run. Interiors and hidden moons are checked
 * through LethalLevelLoader, and BaconRPG, ship upgrades and LobbyCompatibility through their own
 * APIs. Each test calls Ship.Start, sometimes with companion plug-in ids, adds stacks with
 * Ship.Stack or Client.Run, and reads the result from the game objects or the companion APIs.
 */
using System;
using System.Linq;
using BaconGameRules;
using BepInEx;
using BepInEx.Bootstrap;
using Example;
using LethalLevelLoader;
using UnityEngine;
using Xunit;

namespace CalvoTec.Tests
{
    /// <summary>A companion plug-in of the tests' own, whose monsters live in this assembly.</summary>
    [BepInPlugin("test.monsters", "Test Monsters", "1.0.0")]
    public class MonsterPack : BaseUnityPlugin { }

    /// <summary>
    /// An enemy AI declared in the same assembly as MonsterPack, so the gate keyed to the
    /// test.monsters GUID below is expected to catch an enemy whose prefab carries it.
    /// </summary>
    public class GoblinAI : EnemyAI { }

    public class LandingTests
    {
        /// <summary>
        /// One set of stacks shared by the first two tests, so the standalone path and the
        /// BaconGameRules path are compared on the same input.
        /// </summary>
        private static void Hard()
        {
            Ship.Stack("mines_n", 2);
            Ship.Stack("monsters_d", 1);
            Ship.Stack("scrap_c", 1);
            Ship.Stack("quota", 1);
        }

        [Fact]
        public void WithoutBaconGameRulesTheStandalonePatchesScaleTheLevel()
        {
            var ship = Ship.Start();
            Hard();
            var rend = ship.Level("Rend");
            // Keeps the level's curve object so it can be compared by reference after landing.
            var inside = rend.enemySpawnChanceThroughoutDay;
            ship.Land(rend);
            // 12 landmines here against 10 in the BaconGameRules test, where the same mines stacks
            // show up only as a 1.2 factor.
            Assert.Equal(12, ship.Rounds.mapObjectsSpawned["Landmine"]);
            Assert.Equal(4, ship.Rounds.mapObjectsSpawned["TurretContainer"]);
            Assert.Equal(14f, ship.Rounds.currentMaxInsidePower, 3);
            Assert.Equal(14, ship.Rounds.scrapSpawned);
            Assert.Equal(1.4f, ship.Rounds.insideSpawnChance, 3);
            // The check is for the same reference, not equal values: landing must not leave a
            // replaced curve on the shared level.
            Assert.Same(inside, rend.enemySpawnChanceThroughoutDay);
            // The multiplier stays 1, so the scrap stack shows only in the spawned count checked
            // above.
            Assert.Equal(1f, ship.Rounds.scrapAmountMultiplier);
            ship.QuotaMet();
            // The quota stack shows in the new quota of 268 while baseIncrease still reads 100, so
            // the increase is not written back into quotaVariables.
            Assert.Equal(268, ship.Time.profitQuota);
            Assert.Equal(100f, ship.Time.quotaVariables.baseIncrease);
        }

        [Fact]
        public void WithBaconGameRulesTheSameFactorsAreRegisteredThere()
        {
            var ship = Ship.Start("bacongamerules");
            Hard();
            var rend = ship.Level("Rend");
            // The 20 percent scrap bonus for Rend is what gives the ScrapValue factor of 1.2.
            Client.Run.ScrapBonuses.Add(new MoonBonus { Moon = "Rend", Percent = 20 });
            // Each stack is reported by RulesApi as a factor for the level before anything has
            // landed.
            Assert.Equal(1.2f, RulesApi.Factor(Rule.Mines, rend), 3);
            Assert.Equal(1.4f, RulesApi.Factor(Rule.MonstersOutside, rend), 3);
            Assert.Equal(0.9f, RulesApi.Factor(Rule.SpawnScrap, rend), 3);
            Assert.Equal(1.2f, RulesApi.Factor(Rule.ScrapValue, rend), 3);
            Assert.Equal(1.3f, RulesApi.Factor(Rule.SpawnQuota, rend), 3);
            ship.Land(rend);
            // 10 landmines against 12 without BaconGameRules: with the companion present, the
            // plug-in's own mines scaling does not add to the count.
            Assert.Equal(10, ship.Rounds.mapObjectsSpawned["Landmine"]);
            Assert.Equal(15, ship.Rounds.scrapSpawned);
            Assert.True(Ship.Logged("RulesLink: linked with BaconGameRules"));
        }

        [Fact]
        public void FactorsStackAndAreCapped()
        {
            var ship = Ship.Start();
            Ship.Stack("mines_n", 2);
            Ship.Stack("mines_b", 1);
            // Two n stacks and one b stack of mines combine to 1.02; the list is cleared next so
            // these stacks do not carry into the second half.
            Assert.Equal(1.02f, Effects.Mines, 3);
            Client.Run.Debuffs.Clear();
            Ship.Stack("mines_c", 3);
            Ship.Stack("monsters_d", 1);
            var level = ship.Level("Rend");
            // A power cap of 300 and a landmine curve from 200 to 600 give values large enough to
            // run into the bounds.
            level.maxEnemyPowerCount = 300;
            level.indoorMapHazards[0].numberToSpawn = new AnimationCurve(new Keyframe(0f, 200f), new Keyframe(1f, 600f));
            ship.Land(level);
            // The landmine count stops at 300 although the curve goes up to 600, and inside power
            // stops at 400 from a base of 300.
            Assert.Equal(300, ship.Rounds.mapObjectsSpawned["Landmine"]);
            Assert.Equal(400f, ship.Rounds.currentMaxInsidePower, 3);
        }

        [Fact]
        public void ScaledValuesAreRestoredWhenThePatchedMethodThrows()
        {
            var ship = Ship.Start();
            Ship.Stack("mines_n", 1);
            var level = ship.Level("Rend");
            // Held so the first hazard's curve can be compared by reference after the failed
            // spawn.
            var curve = level.indoorMapHazards[0].numberToSpawn;
            // A null prefab on the second hazard makes SpawnMapObjects throw partway through while
            // scaled values are in place.
            level.indoorMapHazards[1].hazardType.prefabToSpawn = null;
            ship.Rounds.currentLevel = level;
            Assert.Throws<NullReferenceException>(() => ship.Rounds.SpawnMapObjects());
            // The first hazard has its original curve back even though the method ended in an
            // exception.
            Assert.Same(curve, level.indoorMapHazards[0].numberToSpawn);
        }

        [Fact]
        public void PlayerEffectsFollowTheirFactors()
        {
            var ship = Ship.Start();
            Ship.Stack("weight_n", 1);
            Ship.Stack("stamina_b", 1);
            Ship.Stack("battery_n", 1);
            Ship.Stack("day_b", 1);
            // Refresh makes the new stacks take effect before the frames run.
            Client.Refresh();
            ship.Local.carryWeight = 1.5f;
            ship.Flashlight.isBeingUsed = true;
            ship.Frames(1f);
            // The values the game reads are scaled (1.575 is 1.5 times 1.05, and 13.75 is 11 times
            // 1.25), while the stored fields checked next keep 1.5 and 11.
            Assert.Equal(1.575f, ship.Local.weightSeen, 3);
            Assert.Equal(13.75f, ship.Local.sprintTimeSeen, 3);
            Assert.Equal(1.5f, ship.Local.carryWeight, 3);
            Assert.Equal(11f, ship.Local.sprintTime, 3);
            // One second of use drains 1/85 of the charge while the item's batteryUsage still
            // reads 100, so the drain is changed where it is applied, not on the item.
            Assert.Equal(1f - 1f / 85f, ship.Flashlight.batteryCharge, 3);
            Assert.Equal(100f, ship.Flashlight.itemProperties.batteryUsage);
            // The day stack runs time at 1/1.15 of normal speed.
            Assert.Equal(1f / 1.15f, ship.Time.globalTimeSpeedMultiplier, 3);
        }

        [Fact]
        public void LandingCountsDownClearSkiesAndTheBlownFuseCanTripTheBreaker()
        {
            var ship = Ship.Start();
            // Two clear-sky days left; starting the game is expected to use up one of them.
            Client.Run.ClearSkiesDays = 2;
            Ship.Stack("blackout_c", 1);
            // Picks the first seed for which new Random(seed + 613).Next(100) comes out under 50,
            // the case in which the Blown Fuse stack trips the breaker.
            ship.Round.randomMapSeed = Enumerable.Range(0, 100).First(seed => new System.Random(seed + 613).Next(100) < 50);
            ship.Round.currentLevel = ship.Level("Vow");
            ship.Round.StartGame();
            Assert.Equal(1, Client.Run.ClearSkiesDays);
            Assert.False(ship.Breaker.isPowerOn);
            Assert.True(Ship.Logged("Blown Fuse tripped the facility breaker"));
            // Power is turned back on and a seed rolling 50 or above is chosen, which must leave
            // the breaker alone.
            ship.Breaker.isPowerOn = true;
            ship.Round.randomMapSeed = Enumerable.Range(0, 100).First(seed => new System.Random(seed + 613).Next(100) >= 50);
            ship.Round.StartGame();
            Assert.True(ship.Breaker.isPowerOn);
        }

        [Fact]
        public void TheGamesOwnWeatherFollowsTheFactorAndClearSkies()
        {
            var ship = Ship.Start();
            // Rolls the game's own weather with seed 0 and counts the levels that got any weather.
            int Stormy() { ship.Round.SetPlanetsWeather(0); return ship.Round.levels.Count(l => l.currentWeather != LevelWeatherType.None); }
            int calm = Stormy();
            Ship.Stack("weathers", 3);
            // Three weather stacks give more stormy moons than the calm count for the same seed.
            Assert.True(Stormy() > calm);
            Client.Run.ClearSkiesDays = 1;
            // A single clear-sky day clears every level despite the weather stacks.
            Assert.Equal(0, Stormy());
        }

        [Fact]
        public void WeatherRegistryWeightsFollowTheFactorClearSkiesAndGates()
        {
            var ship = Ship.Start("mrov.WeatherRegistry");
            var level = ship.Level("Rend");
            // Reads the weight WeatherRegistry gives a named weather on Rend, without its origin.
            int Weight(string name) => WeatherRegistry.WeatherManager.RegisteredWeathers.First(w => w.Name == name).GetWeightWithOrigin(level).Item1;
            Assert.Equal(50, Weight("Rainy"));
            Assert.Equal(0, Weight("Hurricane"));
            Ship.Stack("weathers", 2);
            Ship.Stack("wesley", 1);
            // Two weather stacks take Rainy from 50 to 100, the wesley stack lets Hurricane in at
            // 80 where it was 0, and None reads 200.
            Assert.Equal(100, Weight("Rainy"));
            Assert.Equal(80, Weight("Hurricane"));
            Assert.Equal(200, Weight("None"));
            Client.Run.ClearSkiesDays = 1;
            Assert.Equal(0, Weight("Rainy"));
            // During clear skies Rainy drops to 0 and None is raised to 100000.
            Assert.Equal(100000, Weight("None"));
        }

        [Fact]
        public void GatedContentWaitsForItsCard()
        {
            var ship = Ship.Start("x753.Peepers", "x753.Mimics");
            var peeper = Resources.FindObjectsOfTypeAll<EnemyType>().Single(t => t.enemyName == "Peeper");
            var mimics = Mimics.MimicNetworker.Instance;
            // Before their cards, Peeper spawning is disabled and the Mimics spawn weight reads 0.
            Assert.True(peeper.spawningDisabled);
            Assert.Equal(0, mimics.SpawnWeight1.Value);
            // The batch counter is reset so the test can see that the patched hourly spawn does
            // not add a batch while the Peeper gate is closed.
            LCPeeper.RoundManagerPatch.Batches = 0;
            LCPeeper.RoundManagerPatch.AdvanceHourAndSpawnNewBatchOfEnemiesPatch();
            Assert.Equal(0, LCPeeper.RoundManagerPatch.Batches);
            Ship.Stack("peepers", 1);
            Ship.Stack("mimics", 1);
            // Refresh reopens both gates for the cards now in the run, and the Mimics weight comes
            // back as its own SpawnRates[1].
            Client.Refresh();
            Assert.False(peeper.spawningDisabled);
            Assert.Equal(Mimics.Mimics.SpawnRates[1], mimics.SpawnWeight1.Value);
            LCPeeper.RoundManagerPatch.AdvanceHourAndSpawnNewBatchOfEnemiesPatch();
            Assert.Equal(1, LCPeeper.RoundManagerPatch.Batches);
            Client.Run.Debuffs.Clear();
            // With no cards left but content gates turned off in Gameplay, Peeper spawning stays
            // enabled.
            Ship.Set(ship, "Gameplay", "EnableContentGates", false);
            Assert.False(peeper.spawningDisabled);
        }

        [Fact]
        public void CustomGatesMatchByNameAndByThePluginsAssembly()
        {
            var ship = Ship.Start();
            var pack = new GameObject("MonsterPack").AddComponent<MonsterPack>();
            // Registering the plug-in under its GUID lets a gate that names test.monsters find the
            // plug-in's assembly.
            Chainloader.PluginInfos["test.monsters"] = pack.Info;
            EnemyType Enemy(string name, Type ai)
            {
                var type = ScriptableObject.CreateInstance<EnemyType>();
                type.enemyName = name;
                type.enemyPrefab = new GameObject(name);
                type.enemyPrefab.AddComponent(ai);
                return type;
            }
            var goblin = Enemy("Goblin", typeof(GoblinAI));
            var crab = Enemy("Coil Crab", typeof(EnemyAI));
            var coil = Enemy("Coil", typeof(EnemyAI));
            // Three custom gates: one by plug-in GUID, one by enemy name, one by trap name.
            CardsApi.RegisterContentGate(new CardsApi.ContentGateDef { Id = "goblins", PluginGuid = "test.monsters" });
            CardsApi.RegisterContentGate(new CardsApi.ContentGateDef { Id = "crabs", Enemies = new[] { "coil crab" } });
            CardsApi.RegisterContentGate(new CardsApi.ContentGateDef { Id = "spikes_gate", Traps = new[] { "SpikeRoofTrapHazard" } });
            Gates.Apply(true);
            Assert.True(goblin.spawningDisabled);
            Assert.True(crab.spawningDisabled);
            // The name gate matches Coil Crab although it is written in lower case, but not Coil,
            // so a name must match whole.
            Assert.False(coil.spawningDisabled);
            Assert.True(Gates.Has("goblins"));
            ship.Land(ship.Level("Vow"));
            // The trap gate keeps spikes at 0 on Vow until its card is stacked, after which 3
            // spawn.
            Assert.Equal(0, ship.Rounds.mapObjectsSpawned["SpikeRoofTrapHazard"]);
            Ship.Stack("spikes_gate", 1);
            ship.Land(ship.Level("Vow"));
            Assert.Equal(3, ship.Rounds.mapObjectsSpawned["SpikeRoofTrapHazard"]);
        }

        [Fact]
        public void InteriorsFollowTheMoonTierAndTheExpandedSetting()
        {
            var ship = Ship.Start("imabatby.lethallevelloader");
            // Lists the interiors and rarities LethalLevelLoader offers for a moon, in its order.
            string Flows(string moon)
            {
                LevelManager.TryGetExtendedLevel(ship.Level(moon), out var level);
                return string.Join(", ", DungeonManager.GetValidExtendedDungeonFlows(level, false).Select(f => $"{f.extendedDungeonFlow.DungeonName} {f.rarity}"));
            }
            Assert.Equal("Facility 300, Haunted Mansion 150, Mineshaft 100, Toy Store 80, Sewers 20", Flows("Experimentation"));
            // On Rend the rarities are shifted: Facility 300 to 210, Mansion 150 to 105 and
            // Mineshaft 100 to 70 (times 0.7), Toy Store 80 to 72 (0.9), Sewers 20 to 28 (1.4).
            Assert.Equal("Facility 210, Haunted Mansion 105, Mineshaft 70, Toy Store 72, Sewers 28", Flows("Rend"));
            // Custom interiors set to 1 turns the shift off and gives Rend the Experimentation
            // weights.
            Ship.Set(ship, "File 1", "Custom interiors", 1);
            Assert.Equal("Facility 300, Haunted Mansion 150, Mineshaft 100, Toy Store 80, Sewers 20", Flows("Rend"));
            PatchedContent.ExtendedDungeonFlows.Add(new ExtendedDungeonFlow { DungeonName = "Expanded facility", ContentType = ContentType.Custom, DefaultRarity = 0 });
            // The custom Expanded facility, though its default rarity is 0, takes Facility's 300,
            // and Facility leaves the list.
            Assert.Equal("Haunted Mansion 150, Mineshaft 100, Toy Store 80, Sewers 20, Expanded facility 300", Flows("Rend"));
            Ship.Set(ship, "File 1", "Expanded interiors", 1);
            // With Expanded interiors on, Facility and Expanded facility split the 300 at 150
            // each.
            Assert.Equal("Facility 150, Haunted Mansion 150, Mineshaft 100, Toy Store 80, Sewers 20, Expanded facility 150", Flows("Rend"));
            // For inputs 0, 2, 7 and -1 the share rounds to 0.5, 0.36, 0.15 and 0.5, so a negative
            // input gives the same share as 0.
            Assert.Equal(new[] { 0.5f, 0.36f, 0.15f, 0.5f }, new[] { 0, 2, 7, -1 }.Select(q => (float)Math.Round(Interiors.ExpandedShare(q), 2)));
        }

        [Fact]
        public void LeftOutMoonsStayHiddenWithLethalLevelLoader()
        {
            Ship.Start("imabatby.lethallevelloader");
            var shutter = PatchedContent.ExtendedLevels.Single(l => l.NumberlessPlanetName == "Shutter");
            // Shutter starts hidden and locked, and LethalLevelLoader's saved-values step does not
            // reveal it.
            Assert.True(shutter.IsRouteHidden && shutter.IsRouteLocked);
            new ExtendedLevelData().ApplySavedValues(shutter);
            Assert.True(shutter.IsRouteHidden && shutter.IsRouteLocked);
            var vow = PatchedContent.ExtendedLevels.Single(l => l.NumberlessPlanetName == "Vow");
            // Vow, which is not left out, stays visible.
            Assert.False(vow.IsRouteHidden);
        }

        [Fact]
        public void BaconRpgGetsItsFactorsGatesGrantsAndLogLines()
        {
            var ship = Ship.Start("baconrpg");
            // Card picks 0 puts File 1 on host picks, so Host.Pick below decides the card.
            Ship.Set(ship, "File 1", "Card picks", 0);
            Ship.Stack("rpg_xp_b", 1);
            // The rpg_xp_b stack gives an XP factor of 1.15, read by calling the one registered
            // delegate.
            Assert.Equal(1.15f, BaconRPG.RpgApi.XpFactors.Single()(), 3);
            Assert.Single(BaconRPG.RpgApi.ScanFactors);
            Assert.Single(BaconRPG.RpgApi.CooldownFactors);
            Assert.False(BaconRPG.RpgApi.BusyGates.Single()());
            ship.QuotaMet();
            // The busy gate is false in normal play and true once the quota is met and the reward
            // cards are out.
            Assert.True(BaconRPG.RpgApi.BusyGates.Single()());
            // An xpnow bonus of 100 is added to the first offer so that picking it grants XP
            // through BaconRPG.
            Client.Run.Offers[0].Bonuses.Add(new Bonus { Kind = "xpnow", Amount = 100 });
            Host.Pick(0);
            Assert.Contains("100 XP: Free XP card", BaconRPG.RpgApi.Grants);
            // The last BaconRPG log line announces the picked quota card.
            Assert.StartsWith("Quota card: ", BaconRPG.RpgApi.Lines.Last());
        }

        [Fact]
        public void LategameUpgradesRankUpAndLobbyCompatibilityRegisters()
        {
            Ship.Start("com.malco.lethalcompany.moreshipupgrades", "BMX.LobbyCompatibility");
            // A reward of two Hunter levels leaves the node unlocked at CurrentUpgrade 1, so the
            // unlock counts as the first of the two.
            Effects.Reward(Client.Run, new Card { Bonuses = { new Bonus { Kind = "upgrade", Target = "Hunter", Amount = 2 } } });
            var hunter = MoreShipUpgrades.API.UpgradeApi.Nodes.First(n => n.Name == "Hunter");
            Assert.True(hunter.Unlocked);
            Assert.Equal(1, hunter.CurrentUpgrade);
            Assert.True(Ship.Logged("Cards: gave the crew 2 level(s) of Hunter"));
            // LobbyCompatibility holds the plug-in under calvotec at version 2.0.0.
            Assert.Equal(new System.Version("2.0.0"), LobbyCompatibility.Features.PluginHelper.Registered["calvotec"].Item1);
        }
    }
}
