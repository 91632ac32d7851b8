/*
 * The host's part around the plug-in, and no more: BepInEx loads the plug-in with the companions
 * that are installed, and the game sets up its ship (save file, the local player as host, moons
 * with route prices and risk levels, store items, terminal, HUD, quota settings), then wakes and
 * starts StartOfRound. Each method after that is one game event or player action. The tests use
 * the same class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BaconGameRules;
using BepInEx;
using BepInEx.Bootstrap;
using CalvoTec;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    public sealed class GameHost
    {
        /// <summary>The companion mods the example can install, by GUID, with their display names.</summary>
        public static readonly Dictionary<string, string> Companions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["bacongamerules"] = "BaconGameRules",
            ["imabatby.lethallevelloader"] = "LethalLevelLoader",
            ["mrov.WeatherRegistry"] = "WeatherRegistry",
            ["evaisa.lethallib"] = "LethalLib",
            ["baconrpg"] = "BaconRPG",
            ["com.malco.lethalcompany.moreshipupgrades"] = "Lategame Upgrades",
            ["BMX.LobbyCompatibility"] = "LobbyCompatibility",
            ["x753.Mimics"] = "Mimics",
            ["x753.Peepers"] = "Peepers",
            ["baconterminal"] = "BaconTerminal",
            ["com.zealsprince.locker"] = "Locker",
        };

        // Moon, route price, risk level.
        private static readonly (string Name, int Price, string Risk)[] Moons =
        {
            ("41 Experimentation", 0, "B"), ("220 Assurance", 0, "D"), ("56 Vow", 0, "C"), ("21 Offense", 0, "B"),
            ("61 March", 0, "B"), ("85 Rend", 550, "A"), ("7 Dine", 600, "S"), ("8 Titan", 700, "S+"),
            ("68 Artifice", 1500, "S+"), ("44 Sector-0", 300, "B"), ("99 Shutter", 0, "C"), ("71 Gordion", 0, "Safe"),
        };

        // Asset name, display name, price.
        private static readonly (string Name, string Display, int Price)[] StoreItems =
        {
            ("WalkieTalkie", "Walkie-talkie", 12), ("Flashlight", "Flashlight", 15), ("Shovel", "Shovel", 30),
            ("ProFlashlight", "Pro-flashlight", 25), ("StunGrenade", "Stun grenade", 30), ("LockPicker", "Lockpicker", 20),
            ("ExtensionLadder", "Extension ladder", 60), ("TZPInhalant", "TZP-Inhalant", 120), ("ZapGun", "Zap gun", 400),
            ("Jetpack", "Jetpack", 700),
        };

        /// <summary>
        /// Added on its own object named "BepInEx_Manager"; its Info is put into
        /// Chainloader.PluginInfos only after the component exists.
        /// </summary>
        public Plugin Plugin;
        public NetworkManager Network;
        public GameNetworkManager Net;
        public StartOfRound Round;
        public TimeOfDay Time;
        public RoundManager Rounds;
        public HUDManager Hud;
        public Terminal Terminal;
        public QuickMenuManager Menu;
        public StartMatchLever Lever;
        /// <summary>
        /// The host's player: client id NetworkManager.ServerClientId, index 0 in allPlayerScripts,
        /// and the only player marked as owner.
        /// </summary>
        public PlayerControllerB Local;
        /// <summary>
        /// A battery item that Land switches on for one second to measure how much charge it loses.
        /// </summary>
        public GrabbableObject Flashlight;
        /// <summary>
        /// Land turns its power on before each landing and reports afterwards whether it is still
        /// on.
        /// </summary>
        public BreakerBox Breaker;

        private static GameObject Thing(string name) => new GameObject(name);

        /// <summary>
        /// Each component gets a fresh GameObject of its own, named after what it stands for.
        /// </summary>
        private static T Add<T>(string name) where T : Component => Thing(name).AddComponent<T>();

        /// <summary>A moon's name without its route number: "85 Rend" is "Rend".</summary>
        private static string Numberless(string planet) => Regex.Replace(planet, @"^[\d\s-]+", "");

        /// <summary>Loads the plug-in as BepInEx does with the named companions installed, then the ship.</summary>
        public static GameHost Start(IEnumerable<string> companions, bool client = false)
        {
            // Start clears Engine, removes the plug-in's Harmony patches and empties PluginInfos,
            // so a later Start does not inherit patches or plug-in entries from an earlier host.
            Engine.Clear();
            var manifest = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
            // UnpatchAll with the plug-in's GUID removes only the patches made under that Harmony
            // id.
            new Harmony(manifest.GUID).UnpatchAll(manifest.GUID);
            Chainloader.PluginInfos.Clear();
            var loader = new BepInEx.Logging.ManualLogSource("BepInEx");
            foreach (var guid in companions)
            {
                // A GUID found in Companions gets its display name (the lookup ignores case), and
                // any other GUID is used as its own name. Every companion gets version "1.0.0". A
                // repeated GUID overwrites the same entry and is only logged twice.
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, Companions.TryGetValue(guid, out var name) ? name : guid, "1.0.0") };
                loader.LogInfo($"Loading [{Chainloader.PluginInfos[guid].Metadata.Name} 1.0.0]");
            }
            var host = new GameHost();
            // Install runs before the plug-in component is added, so the companion registries are
            // already filled when the plug-in is created.
            host.Install();
            loader.LogInfo($"Loading [{manifest.Name} {manifest.Version}]");
            host.Plugin = Add<Plugin>("BepInEx_Manager");
            Chainloader.PluginInfos[manifest.GUID] = host.Plugin.Info;
            // The ship is built only after the plug-in exists and is registered.
            host.BuildShip(client);
            return host;
        }

        /// <summary>
        /// A companion counts as installed only if Start put its GUID into PluginInfos.
        /// </summary>
        public static bool Installed(string guid) => Chainloader.PluginInfos.ContainsKey(guid);

        /// <summary>What each installed companion brings to the game before the ship loads.</summary>
        private void Install()
        {
            BaconTerminal.MoonListApi.Installed = Installed("baconterminal");
            // Each registry is emptied whether or not its companion is installed, and it is
            // refilled only when it is. Without the companion, the plug-in sees an empty list
            // rather than the one left by the previous host.
            WeatherRegistry.WeatherManager.RegisteredWeathers.Clear();
            if (Installed("mrov.WeatherRegistry"))
            {
                // WeatherRegistry gets "None" as Clear with weight 200, five vanilla weathers at
                // 50 each, and two weathers at 40 that have no type set.
                WeatherRegistry.WeatherManager.RegisteredWeathers.Add(new WeatherRegistry.Weather { Name = "None", Type = WeatherRegistry.Enums.WeatherType.Clear, DefaultWeight = 200 });
                foreach (var weather in new[] { "Rainy", "Stormy", "Foggy", "Flooded", "Eclipsed" })
                    WeatherRegistry.WeatherManager.RegisteredWeathers.Add(new WeatherRegistry.Weather { Name = weather, Type = WeatherRegistry.Enums.WeatherType.Vanilla, DefaultWeight = 50 });
                foreach (var weather in new[] { "Hurricane", "Blood Moon" })
                        WeatherRegistry.WeatherManager.RegisteredWeathers.Add(new WeatherRegistry.Weather { Name = weather, DefaultWeight = 40 });
            }
            PatchedContent.ExtendedLevels.Clear();
            PatchedContent.ExtendedDungeonFlows.Clear();
            // LethalLevelLoader gets five interiors. Three are vanilla and two are custom, with
            // default rarities from 300 down to 20.
            if (Installed("imabatby.lethallevelloader"))
                foreach (var (dungeon, type, rarity) in new[] { ("Facility", ContentType.Vanilla, 300), ("Haunted Mansion", ContentType.Vanilla, 150), ("Mineshaft", ContentType.Vanilla, 100), ("Toy Store", ContentType.Custom, 80), ("Sewers", ContentType.Custom, 20) })
                    PatchedContent.ExtendedDungeonFlows.Add(new ExtendedDungeonFlow { DungeonName = dungeon, ContentType = type, DefaultRarity = rarity });
            MoreShipUpgrades.API.UpgradeApi.Nodes.Clear();
            if (Installed("com.malco.lethalcompany.moreshipupgrades"))
            {
                MoreShipUpgrades.API.UpgradeApi.Nodes.Add(new MoreShipUpgrades.UI.TerminalNodes.CustomTerminalNode { Name = "Hunter", OriginalName = "Hunter", MaxUpgrade = 3 });
                MoreShipUpgrades.API.UpgradeApi.Nodes.Add(new MoreShipUpgrades.UI.TerminalNodes.CustomTerminalNode { Name = "Better Scanner", OriginalName = "Better Scanner", MaxUpgrade = 2 });
            }
            // Mimics only needs its networker object to exist.
            if (Installed("x753.Mimics")) Add<Mimics.MimicNetworker>("MimicNetworker");
            // These four lists are only emptied here, so entries from an earlier host do not carry
            // over.
            RulesApi.Factors.Clear();
            RulesApi.Choices.Clear();
            BaconRPG.RpgApi.Lines.Clear();
            BaconRPG.RpgApi.Grants.Clear();
        }

        private void BuildShip(bool client)
        {
            Network = Add<NetworkManager>("NetworkManager");
            // A client joins as client id 1. Otherwise this process is the host.
            if (client) Network.StartClient(1);
            else Network.StartHost();

            Net = Add<GameNetworkManager>("GameNetworkManager");
            Net.buttonSelectSFX = new AudioClip { name = "ButtonPress" };

            // This font asset is given only to the pause menu's settings back button.
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "3270-Regular SDF";
            Hud = Add<HUDManager>("HUDManager");
            Hud.UIAudio = Hud.gameObject.AddComponent<AudioSource>();
            Hud.statsUIElements.penaltyTotal = Add<TextMeshProUGUI>("PenaltyTotal");
            Hud.scanSFX = new AudioClip { name = "Scan" };
            Hud.globalNotificationSFX = new AudioClip { name = "Notification" };

            Time = Add<TimeOfDay>("TimeOfDay");
            Rounds = Add<RoundManager>("RoundManager");
            Breaker = Add<BreakerBox>("BreakerBox");

            Menu = Add<QuickMenuManager>("QuickMenu");
            // The main buttons sit inside the menu container, and the container starts inactive,
            // so the pause menu starts closed.
            Menu.menuContainer = Thing("MenuContainer");
            Menu.mainButtonsPanel = Thing("MainButtons");
            Menu.mainButtonsPanel.transform.SetParent(Menu.menuContainer.transform, false);
            Menu.menuContainer.SetActive(false);
            Menu.settingsBackButton = Add<TextMeshProUGUI>("Back");
            Menu.settingsBackButton.font = font;

            // Player sets IsOwner to false, so the host's player is marked as owner right after it
            // is built.
            Local = Player(NetworkManager.ServerClientId, "Host");
            Local.IsOwner = true;
            Net.localPlayerController = Local;
            Flashlight = Add<GrabbableObject>("Flashlight");
            Flashlight.itemProperties = ScriptableObject.CreateInstance<Item>();
            // The flashlight needs a battery and has a battery usage of 100.
            Flashlight.itemProperties.requiresBattery = true;
            Flashlight.itemProperties.batteryUsage = 100f;

            Terminal = Add<Terminal>("Terminal");
            Terminal.screenText = Add<TMP_InputField>("TerminalScreen");
            Terminal.screenText.textComponent = Add<TextMeshProUGUI>("TerminalText");
            Terminal.buyableItemsList = StoreItems.Select(i => NewItem(i.Name, i.Display, i.Price)).ToArray();
            Lever = Add<StartMatchLever>("StartGameLever");

            var roundObject = Thing("StartOfRound");
            roundObject.SetActive(false);
            Round = roundObject.AddComponent<StartOfRound>();
            // Levels are kept in the Moons order. The first one, Experimentation, is the starting
            // level.
            Round.levels = Moons.Select(NewLevel).ToArray();
            Round.currentLevel = Round.levels[0];
            Round.allPlayerScripts = new[] { Local };
            // The host maps to index 0 of allPlayerScripts. Join appends later players after it.
            Round.ClientPlayerList[NetworkManager.ServerClientId] = 0;
            // GunAmmo is added to the item list at price 0 and is not sold in the store.
            Round.allItemsList.itemsList.Add(NewItem("GunAmmo", "Ammo", 0));
            foreach (var name in new[] { "Teleporter", "Signal translator", "Loud horn", "Inverse Teleporter" })
                Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = name });
            // "route" is the terminal's only keyword.
            Terminal.terminalNodes.allKeywords = new[] { RouteKeyword() };
            EnemyTypes();
            // LethalLib adds its items to the terminal before StartOfRound wakes.
            if (Installed("evaisa.lethallib")) LethalLib.Modules.Items.AddTo(Terminal);

            roundObject.SetActive(true);        // StartOfRound.Awake
            Engine.Step(0f);                    // StartOfRound.Start and the first frame
            // Store sales are set once the first frame has run. Land sets them again after each
            // day.
            Terminal.SetItemSales();
        }

        /// <summary>
        /// Each item gets its own prefab object, named after the asset name with "Prefab" added.
        /// </summary>
        private static Item NewItem(string name, string display, int price)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = name;
            item.itemName = display;
            item.creditsWorth = price;
            item.spawnPrefab = Thing(name + "Prefab");
            return item;
        }

        /// <summary>
        /// The index is the moon's position in Moons. It becomes levelID and matches the
        /// buyRerouteToMoon value that RouteKeyword gives the same moon. A "Safe" risk level marks
        /// the Company moon, which has no clock, scrap or enemies. Every moon gets the same three
        /// random weathers and three hazards.
        /// </summary>
        private SelectableLevel NewLevel((string Name, int Price, string Risk) moon, int index)
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.levelID = index;
            level.PlanetName = moon.Name;
            level.riskLevel = moon.Risk;
            bool company = moon.Risk == "Safe";
            level.planetHasTime = level.spawnEnemiesAndScrap = !company;
            level.randomWeathers = new[] { LevelWeatherType.Rainy, LevelWeatherType.Stormy, LevelWeatherType.Foggy }
                .Select(w => new RandomWeatherWithVariables { weatherType = w }).ToArray();
            level.indoorMapHazards = new[]
            {
                Hazard("Landmine", typeof(Landmine), 10f), Hazard("TurretContainer", typeof(Turret), 4f), Hazard("SpikeRoofTrapHazard", typeof(SpikeRoofTrap), 3f),
            };
            // Install has already emptied ExtendedLevels, so each Start registers each moon once,
            // under its numberless name and route price.
            if (Installed("imabatby.lethallevelloader"))
                PatchedContent.ExtendedLevels.Add(new ExtendedLevel { SelectableLevel = level, NumberlessPlanetName = Numberless(moon.Name), RoutePrice = moon.Price });
            return level;
        }

        /// <summary>
        /// The hazard's spawn curve runs from half the count at 0 to one and a half times the count
        /// at 1. For example, Landmine with 10 gives 5 to 15, and a turret with 4 gives 2 to 6.
        /// </summary>
        private static IndoorMapHazard Hazard(string name, Type part, float count)
        {
            var prefab = Thing(name);
            prefab.AddComponent(part);
            var type = ScriptableObject.CreateInstance<IndoorMapHazardType>();
            type.prefabToSpawn = prefab;
            return new IndoorMapHazard { hazardType = type, numberToSpawn = new AnimationCurve(new Keyframe(0f, count / 2f), new Keyframe(1f, count * 1.5f)) };
        }

        private TerminalKeyword RouteKeyword()
        {
            var route = ScriptableObject.CreateInstance<TerminalKeyword>();
            route.word = "route";
            // Each moon becomes a noun that is its lowercase name without the number. For example,
            // "85 Rend" becomes "rend", and "44 Sector-0" becomes "sector-0" because the regex
            // strips only leading digits, spaces and dashes. The result node costs the route price
            // and reroutes to the same index as the level's levelID.
            route.compatibleNouns = Moons.Select((moon, index) =>
            {
                var noun = ScriptableObject.CreateInstance<TerminalKeyword>();
                noun.word = Numberless(moon.Name).ToLowerInvariant();
                var node = ScriptableObject.CreateInstance<TerminalNode>();
                node.buyRerouteToMoon = index;
                node.itemCost = moon.Price;
                return new CompatibleNoun { noun = noun, result = node };
            }).ToArray();
            return route;
        }

        /// <summary>
        /// Flowerman and Crawler are always created. Peeper and Locker are added only when their
        /// companions are installed. Each enemy prefab carries an EnemyAI component.
        /// </summary>
        private static void EnemyTypes()
        {
            var names = new List<string> { "Flowerman", "Crawler" };
            if (Installed("x753.Peepers")) names.Add("Peeper");
            if (Installed("com.zealsprince.locker")) names.Add("Locker");
            foreach (var name in names)
            {
                var type = ScriptableObject.CreateInstance<EnemyType>();
                type.enemyName = name;
                type.enemyPrefab = Thing(name);
                type.enemyPrefab.AddComponent<EnemyAI>();
            }
        }

        /// <summary>
        /// A player starts as not owned and shares the host's pause menu. Only Start marks a player
        /// as owner.
        /// </summary>
        public PlayerControllerB Player(ulong id, string name)
        {
            var player = Add<PlayerControllerB>(name);
            player.actualClientId = id;
            player.playerUsername = name;
            player.IsOwner = false;
            player.quickMenuManager = Menu;
            return player;
        }

        // --- Game events and player actions -------------------------------------------------------

        public void Frames(float seconds)
        {
            // Time runs in 60 Hz frames, rounded, with at least one frame. For example, 0.5 s is
            // 30 frames, 1/60 s is 1 frame, and 0.001 s rounds to 0 and becomes 1 frame.
            int frames = Math.Max(1, (int)Math.Round(seconds * 60f));
            for (int i = 0; i < frames; i++) Engine.Step(1f / 60f);
        }

        /// <summary>The crew sells enough: the quota is met and the next one is set.</summary>
        public void QuotaMet()
        {
            // Fulfilled is made equal to the quota before the new quota is set, so the quota
            // counts as met exactly.
            Time.quotaFulfilled = Time.profitQuota;
            Time.SetNewProfitQuota();
        }

        /// <summary>The deadline passes with the quota short: the game fires the crew.</summary>
        public void DeadlinePassed()
        {
            var stats = Round.gameStats;
            // The stats go in this order: days, scrap value, deaths, steps.
            Round.FirePlayersAfterDeadlineClientRpc(new[] { stats.daysSpent, stats.scrapValueCollected, stats.deaths, stats.allStepsTaken }, false);
        }

        public void Key(Key key)
        {
            // One frame runs after the press, so the plug-in sees the key.
            Keyboard.Press(key);
            Engine.Step(1f / 60f);
        }

        public void Join(ulong id, string name)
        {
            var player = Player(id, name);
            // The new player's index is the array's new last slot. A repeated id adds a second
            // player and points the id at the newer one.
            Round.allPlayerScripts = Round.allPlayerScripts.Append(player).ToArray();
            Round.ClientPlayerList[id] = Round.allPlayerScripts.Length - 1;
            // connectedPlayersAmount counts only players other than the host, which is why Program
            // adds 1 when it prints the crew size.
            Round.connectedPlayersAmount++;
            Network.ConnectedClientsIds.Add(id);
        }

        public void Leave(ulong id)
        {
            // An unknown id changes nothing. A known player keeps its slot in allPlayerScripts and
            // is only marked as no longer controlled.
            if (!Round.ClientPlayerList.Remove(id)) return;
            Round.connectedPlayersAmount--;
            Network.ConnectedClientsIds.Remove(id);
            foreach (var player in Round.allPlayerScripts.Where(p => p.actualClientId == id)) player.isPlayerControlled = false;
        }

        /// <summary>A crew member's vote message arrives at the host; card counts from 1, as on screen.</summary>
        public void Vote(ulong id, int card)
        {
            using var writer = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
            // The card is written as a zero-based int, so "vote 1" sends 0. It is delivered as the
            // "CalvoTec.Vote" message from the given client id.
            writer.WriteValueSafe(card - 1);
            Network.CustomMessagingManager.Receive("CalvoTec.Vote", id, writer.ToArray());
        }

        public string Type(string words)
        {
            Terminal.Submit(words);
            // Tags are stripped from the terminal screen, so the result reads as plain text.
            return TMP_Text.Untagged(Terminal.screenText.text);
        }

        /// <summary>
        /// The name is matched by prefix, without its number and ignoring case, and the first match
        /// in Moons order wins. For example, "re" gives Rend and "a" gives Assurance rather than
        /// Artifice. The result is null when no moon matches.
        /// </summary>
        public SelectableLevel Level(string moon) =>
            Round.levels.FirstOrDefault(level => Numberless(level.PlanetName).StartsWith(moon, StringComparison.OrdinalIgnoreCase));

        /// <summary>The ship lands on the moon and the level is generated; what it got is told, then the ship leaves.</summary>
        public string Land(SelectableLevel level)
        {
            Round.currentLevel = level;
            Breaker.isPowerOn = true;           // the level's own breaker box starts with the power on
            Round.StartGame();
            // The carry weight is set after StartGame, and the flashlight runs for exactly the one
            // second of frames that follow. The charge read before those frames is what the drain
            // is measured against.
            Local.carryWeight = 1.5f;
            Flashlight.isBeingUsed = true;
            float charge = Flashlight.batteryCharge;
            Frames(1f);
            Flashlight.isBeingUsed = false;
            var text = new StringBuilder();
            text.AppendLine($"Landed on {level.PlanetName} ({level.currentWeather}).");
            text.AppendLine($"  scrap: {Rounds.scrapSpawned} items, value x{Rounds.scrapValueUsed:0.00}");
            text.AppendLine($"  monster power: inside {Rounds.currentMaxInsidePower:0.#}, outside {Rounds.currentMaxOutsidePower:0.#}");
            text.AppendLine($"  spawn chances: inside {Rounds.insideSpawnChance:0.00}, outside {Rounds.outsideSpawnChance:0.00}, daytime {Rounds.daytimeSpawnChance:0.00}");
            text.AppendLine("  traps: " + string.Join(", ", Rounds.mapObjectsSpawned.Select(pair => $"{pair.Key} {pair.Value}")));
            // The drain is shown as a percentage: the charge lost over 1 s, multiplied by 100.
            text.AppendLine($"  player: carry weight 1.50 felt as {Local.weightSeen:0.00}, sprint time {Local.sprintTimeSeen:0.0}s, flashlight used {(charge - Flashlight.batteryCharge) * 100f:0.000}% in 1 s, day speed x{Time.globalTimeSpeedMultiplier:0.00}");
            text.AppendLine($"  breaker: {(Breaker.isPowerOn ? "on" : "tripped")}");
            if (Installed("bacongamerules"))
                text.AppendLine("  BaconGameRules factors: " + string.Join(", ", RulesApi.Factors.Select(f => f.Rule).Distinct().Select(rule => $"{rule} x{RulesApi.Factor(rule, level):0.00}")));
            if (Installed("mrov.WeatherRegistry"))
                text.AppendLine("  weather weights: " + string.Join(", ", WeatherRegistry.WeatherManager.RegisteredWeathers.Select(w => $"{w.Name} {w.GetWeightWithOrigin(level).Item1}")));
            // Interiors are listed only when LethalLevelLoader knows this level as an extended
            // level.
            if (Installed("imabatby.lethallevelloader") && LevelManager.TryGetExtendedLevel(level, out var extended))
                text.AppendLine("  interiors: " + string.Join(", ", DungeonManager.GetValidExtendedDungeonFlows(extended, false).Select(f => $"{f.extendedDungeonFlow.DungeonName} {f.rarity}")));
            // Leaving restores a carry weight of 1 and sets the store sales again, ready for the
            // next landing.
            Local.carryWeight = 1f;
            Round.ShipHasLeft();
            Terminal.SetItemSales();
            return text.ToString();
        }

        /// <summary>The choices BaconGameRules shows on the save's Game Rules card, with this file's values.</summary>
        public string GameRules() => string.Concat(RulesApi.Choices.Select(choice =>
            $"Game Rules: {choice.Heading} / {choice.Label}: {string.Join(" | ", choice.Options)} (file 1: {choice.Options.ElementAtOrDefault(choice.Entry(0).Value) ?? choice.Entry(0).Value.ToString()})\n"));

        /// <summary>Every text on an active canvas, as the player sees it, and the last tip.</summary>
        public string Screen()
        {
            var text = new StringBuilder();
            // FindObjectsOfTypeAll also returns inactive canvases, so only the ones active in the
            // hierarchy are kept. Inactive labels are skipped, and so are blank ones.
            foreach (var canvas in Resources.FindObjectsOfTypeAll<Canvas>().Where(c => c.gameObject.activeInHierarchy))
                foreach (var label in canvas.gameObject.GetComponentsInChildren<TMP_Text>(false))
                {
                    var shown = label.Visible.Trim();
                    if (shown.Length > 0 && Seen(label)) text.AppendLine(shown);
                }
            if (Hud.LastTip != null) text.AppendLine("Tip: " + Hud.LastTip);
            return text.ToString();
        }

        private static bool Seen(Component label)
        {
            // A label counts as hidden if any CanvasGroup on it or above it has an alpha under
            // 0.01. It must also have its own colour alpha over 0.01.
            for (var t = label.transform; t != null; t = t.parent)
            {
                var group = t.gameObject.GetComponent<CanvasGroup>();
                if (group != null && group.alpha < 0.01f) return false;
            }
            return label is TMP_Text text && text.color.a > 0.01f;
        }
    }
}
