/*
 * Stand-in for the game the plug-in patches (its global types, GameNetcodeStuff and the ES3 save
 * store). Only the fields and methods the plug-in reads, writes, calls and patches, and a method
 * body does only the plain part the plug-in relies on: the terminal turns typed words into route
 * and store nodes and shows a node's text, SetNewProfitQuota raises the quota from
 * quotaVariables, the spawn methods read the level's curves and multipliers, the ClientRpcs set
 * the fields they sync, ES3 keeps keys in a save file. Patch targets are NoInlining. No game logic
 * beyond that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class QuotaSettings
{
    public int startingQuota = 130;
    public int startingCredits = 60;
    public int deadlineDaysAmount = 3;
    public float baseIncrease = 100f;
    public float increaseSteepness = 16f;
}

public class EndOfGameStats
{
    public int daysSpent, scrapValueCollected, deaths, allStepsTaken;
}

public class EndOfGameStatUIElements
{
    public TextMeshProUGUI penaltyTotal;
}

public enum LevelWeatherType { None = -1, DustCloud, Rainy, Stormy, Foggy, Flood, Eclipsed }

public class RandomWeatherWithVariables
{
    public LevelWeatherType weatherType;
}

public interface IIndoorMapHazard { }

public class IndoorMapHazardType : ScriptableObject
{
    public GameObject prefabToSpawn;
}

public class IndoorMapHazard
{
    public IndoorMapHazardType hazardType;
    public AnimationCurve numberToSpawn;
}

public class SelectableLevel : ScriptableObject
{
    public int levelID;
    public string PlanetName;
    public string riskLevel;
    public bool planetHasTime = true;
    public bool spawnEnemiesAndScrap = true;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public RandomWeatherWithVariables[] randomWeathers = new RandomWeatherWithVariables[0];
    public IndoorMapHazard[] indoorMapHazards = new IndoorMapHazard[0];
    public int maxEnemyPowerCount = 10;
    public int maxOutsideEnemyPowerCount = 8;
    public int minScrap = 10, maxScrap = 20;
    public AnimationCurve enemySpawnChanceThroughoutDay = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 3f));
    public AnimationCurve outsideEnemySpawnChanceThroughDay = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 2f));
    public AnimationCurve daytimeEnemySpawnChanceThroughDay = new AnimationCurve(new Keyframe(0f, 2f), new Keyframe(1f, 0f));
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool spawningDisabled;
}

public class EnemyAI : NetworkBehaviour { }
public class Landmine : NetworkBehaviour { }
public class Turret : NetworkBehaviour { }
public class SpikeRoofTrap : NetworkBehaviour, IIndoorMapHazard { }

public class Item : ScriptableObject
{
    public string itemName;
    public int creditsWorth;
    public GameObject spawnPrefab;
    public bool requiresBattery;
    public float batteryUsage;
}

public class AllItemsList
{
    public List<Item> itemsList = new List<Item>();
}

public class UnlockableItem
{
    public string unlockableName;
    public bool hasBeenUnlockedByPlayer;
    public bool alreadyUnlocked;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public bool inShipPhase = true;
    public bool isChallengeFile;
    public bool firingPlayersCutsceneRunning;
    public float companyBuyingRate = 0.3f;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public int connectedPlayersAmount;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public int randomMapSeed = 1;
    public SelectableLevel currentLevel;
    public UnlockablesList unlockablesList = new UnlockablesList();
    public AllItemsList allItemsList = new AllItemsList();
    public AudioClip HUDSystemAlertSFX, changeSuitSFX;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        inShipPhase = true;
        LoadShipKeys();
        SetPlanetsWeather(connectedPlayersAmount);
    }

    /// <summary>A loaded save brings back the keys GameNetworkManager.SaveGame wrote, where the file holds them.</summary>
    private void LoadShipKeys()
    {
        string file = GameNetworkManager.Instance.currentSaveFileName;
        var time = TimeOfDay.Instance;
        if (time != null && ES3.KeyExists("ProfitQuota", file))
        {
            time.profitQuota = ES3.Load<int>("ProfitQuota", file);
            time.timesFulfilledQuota = ES3.Load<int>("QuotasPassed", file);
            time.timeUntilDeadline = ES3.Load<int>("DeadlineTime", file);
            time.UpdateProfitQuotaCurrentTime();
        }
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null && ES3.KeyExists("GroupCredits", file)) terminal.groupCredits = ES3.Load<int>("GroupCredits", file);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AllPlayersHaveRevivedClientRpc()
    {
        foreach (var player in allPlayerScripts) if (player != null) player.isPlayerDead = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncCompanyBuyingRateClientRpc(float buyingRate) => companyBuyingRate = buyingRate;

    /// <summary>The firing: the crew is let go and the ship starts over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FirePlayersAfterDeadlineClientRpc(int[] endGameStats, bool abridgedVersion)
    {
        firingPlayersCutsceneRunning = true;
        ResetShip();
        firingPlayersCutsceneRunning = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        unlockablesList.unlockables[unlockableID].hasBeenUnlockedByPlayer = true;
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
    }

    /// <summary>Back to the first quota with the starting credits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        var time = TimeOfDay.Instance;
        if (time != null)
        {
            time.profitQuota = time.quotaVariables.startingQuota;
            time.quotaFulfilled = 0;
            time.timesFulfilledQuota = 0;
            time.timeUntilDeadline = time.totalTime * time.quotaVariables.deadlineDaysAmount;
            time.UpdateProfitQuotaCurrentTime();
            var terminal = FindObjectOfType<Terminal>();
            if (terminal != null) terminal.groupCredits = time.quotaVariables.startingCredits;
        }
        foreach (var unlockable in unlockablesList.unlockables) unlockable.hasBeenUnlockedByPlayer = false;
        gameStats = new EndOfGameStats();
    }

    /// <summary>The ship lands: the round manager generates the level, then the landing events run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        inShipPhase = false;
        var round = RoundManager.Instance;
        round.currentLevel = currentLevel;
        round.GenerateNewLevel();
        OnShipLandedMiscEvents();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents() { }

    /// <summary>The ship leaves the moon: a day passes and the next day's weather is rolled.</summary>
    public void ShipHasLeft()
    {
        inShipPhase = true;
        gameStats.daysSpent++;
        var time = TimeOfDay.Instance;
        time.timeUntilDeadline = Math.Max(0f, time.timeUntilDeadline - time.totalTime);
        time.UpdateProfitQuotaCurrentTime();
        time.SetBuyingRateForDay();
        randomMapSeed++;
        SetPlanetsWeather(connectedPlayersAmount);
    }

    /// <summary>Each moon gets one of its own random weathers or stays clear.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlanetsWeather(int connectedPlayersOnServer)
    {
        var dice = new System.Random(randomMapSeed + 31);
        foreach (var level in levels)
        {
            if (level == null) continue;
            level.currentWeather = LevelWeatherType.None;
            if (level.randomWeathers.Length > 0 && dice.Next(100) < 30)
                level.currentWeather = level.randomWeathers[dice.Next(level.randomWeathers.Length)].weatherType;
        }
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public QuotaSettings quotaVariables = new QuotaSettings();
    public float totalTime = 900f;
    public float timeUntilDeadline = 2700f;
    public float globalTime;
    public int daysUntilDeadline = 3;
    public int quotaFulfilled;
    public int profitQuota = 130;
    public int timesFulfilledQuota;
    public float globalTimeSpeedMultiplier = 1f;

    private void Awake() => Instance = this;

    private void Update()
    {
        if (StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase)
            globalTime += Time.deltaTime * globalTimeSpeedMultiplier;
    }

    /// <summary>The company pays more as the deadline nears, and in full on the last day.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBuyingRateForDay()
    {
        var round = StartOfRound.Instance;
        if (round == null) return;
        int days = Math.Max(1, quotaVariables.deadlineDaysAmount);
        round.companyBuyingRate = daysUntilDeadline <= 0 ? 1f : 0.3f + 0.7f * (days - daysUntilDeadline) / days;
    }

    public void UpdateProfitQuotaCurrentTime() => daysUntilDeadline = (int)Math.Floor(timeUntilDeadline / totalTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncTimeClientRpc(float time, int deadline)
    {
        globalTime = time;
        timeUntilDeadline = deadline;
    }

    public void SyncNewProfitQuotaClientRpc(int newProfitQuota, int newQuotaFulfilled, int timesFulfilled)
    {
        profitQuota = newProfitQuota;
        quotaFulfilled = newQuotaFulfilled;
        timesFulfilledQuota = timesFulfilled;
    }

    /// <summary>The quota was met: the next one grows by baseIncrease and the deadline starts again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNewProfitQuota()
    {
        timesFulfilledQuota++;
        quotaFulfilled = Math.Max(0, quotaFulfilled - profitQuota);
        profitQuota += Mathf.RoundToInt(quotaVariables.baseIncrease * (1f + timesFulfilledQuota * timesFulfilledQuota / quotaVariables.increaseSteepness));
        timeUntilDeadline = totalTime * quotaVariables.deadlineDaysAmount;
        UpdateProfitQuotaCurrentTime();
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public EndOfGameStatUIElements statsUIElements = new EndOfGameStatUIElements();
    private bool hudHidden;
    public AudioSource UIAudio;
    public AudioClip addToScrapTotalSFX, finishAddingToTotalSFX, scanSFX, criticalInjury, globalNotificationSFX,
        levelIncreaseSFX, decreaseXPSFX, displayCollectedScrapSFX, displayCollectedScrapSFXSmall, increaseXPSFX, levelDecreaseSFX;
    public AudioClip[] tipsSFX = new AudioClip[0], warningSFX = new AudioClip[0], dialogueBleeps = new AudioClip[0];

    /// <summary>The last tip shown, header and body.</summary>
    public string LastTip;

    private void Awake() => Instance = this;

    /// <summary>
    /// Only the text is kept, as "header: body". The stub ignores isWarning, useSave and prefsKey
    /// and puts nothing on screen, whereas the game's HUD shows the tip as a popup.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        LastTip = headerText + ": " + bodyText;

    /// <summary>A fifth of the credits for each body not brought back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPenalty(int playersDead, int bodiesInsured)
    {
        var terminal = FindObjectOfType<Terminal>();
        if (terminal == null) return;
        int lost = Math.Max(0, playersDead - bodiesInsured);
        int fine = Mathf.RoundToInt(terminal.groupCredits * Mathf.Clamp01(0.2f * lost));
        terminal.groupCredits -= fine;
        statsUIElements.penaltyTotal.text = $"DUE: ${fine}";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool MeetsScanNodeRequirements(ScanNodeProperties node, PlayerControllerB playerScript) =>
        node != null && node.distanceFromPlayer <= node.maxRange && node.distanceFromPlayer >= node.minRange;

    /// <summary>The scanner pings: the nodes in range show.</summary>
    public List<ScanNodeProperties> Scan(IEnumerable<ScanNodeProperties> nodes, PlayerControllerB player) =>
        nodes.Where(node => MeetsScanNodeRequirements(node, player)).ToList();
}

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange = 80;
    public int minRange = 5;
    public float distanceFromPlayer;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public int saveFileNum;
    public bool gameHasStarted;
    public AudioClip buttonSelectSFX, buttonPressSFX, buttonCancelSFX, buttonTuneSFX;

    private void Awake() => Instance = this;

    /// <summary>Writes the ship's own keys into the save file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        var time = TimeOfDay.Instance;
        if (time != null)
        {
            ES3.Save("ProfitQuota", time.profitQuota, currentSaveFileName);
            ES3.Save("QuotasPassed", time.timesFulfilledQuota, currentSaveFileName);
            ES3.Save("DeadlineTime", (int)time.timeUntilDeadline, currentSaveFileName);
        }
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, currentSaveFileName);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public float scrapAmountMultiplier = 1f;
    public float scrapValueMultiplier = 1f;
    public float currentMaxInsidePower, currentMaxOutsidePower;

    /// <summary>What the last generated level got, as the spawn methods read it.</summary>
    public int scrapSpawned;
    public float scrapValueUsed;
    public readonly Dictionary<string, int> mapObjectsSpawned = new Dictionary<string, int>();
    public float insideSpawnChance, outsideSpawnChance, daytimeSpawnChance;

    private void Awake() => Instance = this;

    public void GenerateNewLevel()
    {
        RefreshEnemiesList();
        SpawnScrapInLevel();
        SpawnMapObjects();
        PlotOutEnemiesForNextHour();
        SpawnDaytimeEnemiesOutside();
        SpawnEnemiesOutside();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshEnemiesList()
    {
        currentMaxInsidePower = currentLevel.maxEnemyPowerCount;
        currentMaxOutsidePower = currentLevel.maxOutsideEnemyPowerCount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        scrapSpawned = Mathf.RoundToInt((currentLevel.minScrap + currentLevel.maxScrap) / 2f * scrapAmountMultiplier);
        scrapValueUsed = scrapValueMultiplier;
    }

    /// <summary>Each hazard's count is its curve read at the middle of the roll.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnMapObjects()
    {
        mapObjectsSpawned.Clear();
        foreach (var hazard in currentLevel.indoorMapHazards)
        {
            var name = hazard.hazardType.prefabToSpawn.name;
            mapObjectsSpawned[name] = (mapObjectsSpawned.TryGetValue(name, out var had) ? had : 0)
                + Math.Max(0, Mathf.RoundToInt(hazard.numberToSpawn.Evaluate(0.5f)));
        }
    }

    private float DayShare => TimeOfDay.Instance != null ? Mathf.Clamp01(TimeOfDay.Instance.globalTime / TimeOfDay.Instance.totalTime) : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlotOutEnemiesForNextHour() => insideSpawnChance = currentLevel.enemySpawnChanceThroughoutDay.Evaluate(DayShare);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEnemiesOutside() => outsideSpawnChance = currentLevel.outsideEnemySpawnChanceThroughDay.Evaluate(DayShare);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDaytimeEnemiesOutside() => daytimeSpawnChance = currentLevel.daytimeEnemySpawnChanceThroughDay.Evaluate(DayShare);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PredictAllOutsideEnemies() => outsideSpawnChance = currentLevel.outsideEnemySpawnChanceThroughDay.Evaluate(DayShare);

    public void SwitchPower(bool on)
    {
        var box = FindObjectOfType<BreakerBox>();
        if (box != null) box.isPowerOn = on;
    }
}

public class BreakerBox : MonoBehaviour
{
    public bool isPowerOn = true;
}

public class ShipBuildModeManager : MonoBehaviour
{
    public static ShipBuildModeManager Instance;
    public AudioClip denyPlacementSFX;
    private void Awake() => Instance = this;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject menuContainer;
    public GameObject mainButtonsPanel;
    public TextMeshProUGUI settingsBackButton;

    /// <summary>Escape: the pause menu opens or closes.</summary>
    public void ToggleMenu()
    {
        isMenuOpen = !isMenuOpen;
        menuContainer.SetActive(isMenuOpen);
        mainButtonsPanel.SetActive(isMenuOpen);
    }
}

public class StartMatchLever : NetworkBehaviour
{
    public int timesPulled;

    /// <summary>The lever moves: in orbit that sends the ship down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeverAnimation() => timesPulled++;
}

public class MenuManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => name = "MenuManager";
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isBeingUsed;
    public Item itemProperties;
    public float batteryCharge = 1f;

    /// <summary>A used battery item drains a frame's share of its charge.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (isBeingUsed && itemProperties != null && itemProperties.requiresBattery && itemProperties.batteryUsage > 0f)
            batteryCharge = Math.Max(0f, batteryCharge - Time.deltaTime / itemProperties.batteryUsage);
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType;
    public int itemCost;
    public int buyItemIndex = -1;
    public int buyRerouteToMoon = -1;
    public int displayPlanetInfo = -1;
    public int shipUnlockableID = -1;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
}

public class TerminalNodesList
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    public int[] itemSalesPercentages = new int[0];
    public int groupCredits = 60;
    public int numberOfItemsInDropship;
    public Item[] buyableItemsList = new Item[0];
    public List<int> orderedItemsFromTerminal = new List<int>();
    public TerminalNodesList terminalNodes = new TerminalNodesList();
    public TMP_InputField screenText;
    public int textAdded;
    public TerminalNode currentNode;
    public AudioClip enterTerminalSFX, leaveTerminalSFX, codeBroadcastSFX;
    public AudioClip[] keyboardClips = new AudioClip[0], syncedAudios = new AudioClip[0];

    /// <summary>The player types a line and presses enter.</summary>
    public void Submit(string words)
    {
        screenText.text += words;
        textAdded = words.Length;
        var node = ParsePlayerSentence();
        if (node.buyRerouteToMoon >= 0 || node.buyRerouteToMoon == -2) LoadNewNodeIfAffordable(node);
        else LoadNewNode(node);
    }

    public void QuitTerminal(bool syncTerminalInUse) => currentNode = null;

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }

    /// <summary>Each item's sale roll, as a percent of its price (100 is no sale).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItemSales()
    {
        var dice = new System.Random(StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed + 90 : 90);
        itemSalesPercentages = buyableItemsList.Select(_ => dice.Next(100) < 40 ? 100 - 10 * dice.Next(1, 6) : 100).ToArray();
    }

    private static TerminalNode Page(string text, int route = -1, int cost = 0)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = text;
        node.buyRerouteToMoon = route;
        node.itemCost = cost;
        return node;
    }

    /// <summary>The typed words become the game's own node: a route, the store, the moons, or an error.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        var typed = screenText.text.Substring(Math.Max(0, screenText.text.Length - textAdded)).Trim().ToLowerInvariant();
        var words = typed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return Page("\n\n[There was no action supplied with the word.]\n\n");
        if (words[0] == "store") return Page("\n\nWelcome to the Company store.\n[buyableItemsList]\n\nYou have [playerCredits].\n\n");
        if (words[0] == "moons") return Page("\n\nMOONS\n[moonsCatalogue]\n\n");
        var moon = words[0] == "route" && words.Length > 1 ? words[1] : words[0];
        foreach (var keyword in terminalNodes.allKeywords.Where(k => k.word == "route"))
            foreach (var noun in keyword.compatibleNouns)
                if (moon.Length >= 3 && noun.noun.word.StartsWith(moon, StringComparison.OrdinalIgnoreCase)) return noun.result;
        return Page("\n\n[There was no action supplied with the word.]\n\n");
    }

    /// <summary>A route is bought when the credits cover it, and the ship goes to that moon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (node.buyRerouteToMoon >= 0)
        {
            if (groupCredits < node.itemCost)
            {
                LoadNewNode(Page("\n\nYou could not afford these items!\nYour balance is [playerCredits].\n\n"));
                return;
            }
            groupCredits -= node.itemCost;
            var round = StartOfRound.Instance;
            round.currentLevel = round.levels[node.buyRerouteToMoon];
            LoadNewNode(Page($"\n\nRouting autopilot to {round.currentLevel.PlanetName} for ${node.itemCost}.\nYour new balance is [playerCredits].\n\n"));
            return;
        }
        LoadNewNode(node);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        screenText.text = TextPostProcess(node.displayText, node);
        textAdded = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        var text = modifiedDisplayText.Replace("[playerCredits]", "$" + groupCredits);
        if (text.Contains("[buyableItemsList]"))
        {
            var list = new StringBuilder();
            for (int i = 0; i < buyableItemsList.Length; i++)
            {
                int percent = i < itemSalesPercentages.Length ? itemSalesPercentages[i] : 100;
                list.Append($"\n* {buyableItemsList[i].itemName}  //  Price: ${Mathf.RoundToInt(buyableItemsList[i].creditsWorth * percent / 100f)}");
                if (percent != 100) list.Append($"   ({100 - percent}% OFF!)");
            }
            text = text.Replace("[buyableItemsList]", list.ToString());
        }
        if (text.Contains("[moonsCatalogue]"))
        {
            var levels = StartOfRound.Instance.levels;
            text = text.Replace("[moonsCatalogue]", BaconTerminal.MoonListApi.Installed
                ? BaconTerminal.MoonListApi.Catalogue(levels)
                : string.Concat(levels.Select(level => $"\n* {level.PlanetName} [{level.currentWeather}]")));
        }
        return text;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public string playerUsername = "Player";
        public QuickMenuManager quickMenuManager;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public bool isInHangarShipRoom = true;
        public float carryWeight = 1f;
        public float sprintTime = 11f;

        /// <summary>What Update last worked with: the weight slows, the sprint time bounds the stamina.</summary>
        public float weightSeen, sprintTimeSeen;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            weightSeen = carryWeight;
            sprintTimeSeen = sprintTime;
        }
    }
}

/// <summary>Easy Save: keys kept as JSON in a save file under the working directory.</summary>
public static class ES3
{
    /// <summary>
    /// Resolves the save name against the process's working directory. Easy Save itself puts a
    /// relative file name under Unity's Application.persistentDataPath by default, so files written
    /// through this stub end up in a different folder from the game's saves.
    /// </summary>
    private static string PathOf(string filePath) => Path.Combine(Directory.GetCurrentDirectory(), filePath);

    private static Dictionary<string, JsonElement> Read(string filePath) =>
        File.Exists(PathOf(filePath))
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(PathOf(filePath)))
            : new Dictionary<string, JsonElement>();

    public static bool FileExists(string filePath) => File.Exists(PathOf(filePath));
    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);
    public static T Load<T>(string key, string filePath) => Read(filePath)[key].Deserialize<T>();

    public static void Save<T>(string key, T value, string filePath)
    {
        var keys = Read(filePath);
        keys[key] = JsonSerializer.SerializeToElement(value);
        File.WriteAllText(PathOf(filePath), JsonSerializer.Serialize(keys));
    }
}
