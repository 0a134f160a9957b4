// Stand-in for the game's level scene (LevelGenerator, LevelPoint, GameDirector, ChargingStation,
// ShopManager, CosmeticTokenUI): headless, invented content.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

// Builds a level: path points around the truck, the truck with its charging station, the players,
// the HUD, then the director's state and the level's regular enemies.
public sealed class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public LevelPoint LevelPathTruck;

    private void Awake()
    {
        Instance = this;
    }

    internal void Generate()
    {
        Generated = false;
        // Read while not yet generated: more completed levels make a bigger level.
        int size = Mathf.Max(0, SemiFunc.RunGetLevelsCompleted());

        LevelPathTruck = AddPoint("Truck", Vector3.zero, true);
        var station = new GameObject("Charging Station");
        station.transform.SetParent(LevelPathTruck.transform, false);
        station.AddComponent<ChargingStation>();

        // Radii spread evenly from 10 to 60 m (some 15-30 m out, some farther), random angles,
        // and a few points a floor lower or higher.
        int count = 12 + 4 * size;
        for (int i = 0; i < count; i++)
        {
            float radius = Mathf.Lerp(10f, 60f, (i + 0.5f) / count);
            float angle = Random.Range(0f, Mathf.PI * 2f);
            float y = i % 6 == 3 ? -2f : i % 6 == 5 ? 3f : 0f;
            AddPoint("Level Point " + i, new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius), false);
        }

        var players = new List<PlayerAvatar>();
        Player[] owners = PhotonNetwork.PlayerList;
        for (int i = 0; i < owners.Length; i++)
        {
            var offset = new Vector3((i - (owners.Length - 1) / 2f) * 1.2f, 0f, 2f);
            players.Add(PlayerAvatar.Create(owners[i], LevelPathTruck.transform.position + offset));
        }

        var hud = new GameObject("HUD");
        hud.transform.SetParent(transform, false);
        hud.AddComponent<CosmeticTokenUI>();
        Generated = true;

        GameDirector director = gameObject.AddComponent<GameDirector>();
        director.PlayerList = players;
        director.currentState = GameDirector.gameState.Main;

        // Regular enemies come with normal run levels only.
        if (SemiFunc.RunIsLevel())
        {
            EnemyDirector.instance.AmountSetup();
            EnemyDirector.instance.SpawnLevelEnemies(this);
        }
    }

    private LevelPoint AddPoint(string name, Vector3 position, bool truck)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.position = position;
        LevelPoint point = go.AddComponent<LevelPoint>();
        point.Truck = truck;
        LevelPathPoints.Add(point);
        return point;
    }
}

// A point of the level's walkable path; the truck's point is marked.
public sealed class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

// The level's state machine: Main while someone lives, Death when every player is dead.
public sealed class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, EndWait, Death }

    public static GameDirector instance;

    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (currentState != gameState.Main && currentState != gameState.Death) return;
        bool anyAlive = false;
        foreach (PlayerAvatar player in PlayerList)
            if (player != null && !player.deadSet) anyAlive = true;
        currentState = anyAlive ? gameState.Main : gameState.Death;
    }
}

// The truck's charging station: its charge comes from the power crystals bought this run.
public sealed class ChargingStation : MonoBehaviour
{
    public int chargeInt;
    public int chargeTotal;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        StatsManager stats = StatsManager.instance;
        int crystals = stats.itemsPurchased.TryGetValue("Item Power Crystal", out int owned) ? owned : 0;
        chargeInt = crystals;
        chargeTotal = Mathf.Min(stats.runStats["chargingStationChargeTotal"], 10 * crystals, 100);
    }
}

// The shop: fills its lists of items for sale when it starts.
public sealed class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    public List<Item> potentialItems = new List<Item>();
    public List<Item> potentialSecretItems = new List<Item>();

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        GetAllItemsFromStatsManager();
    }

    // Every enabled item is for sale; power crystals and upgrades go in the secret list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        potentialSecretItems.Clear();
        foreach (Item item in Content.AllItems)
        {
            if (item.disabled) continue;
            bool secret = item.itemType == SemiFunc.itemType.power_crystal
                || item.itemType == SemiFunc.itemType.item_upgrade || item.itemType == SemiFunc.itemType.player_upgrade;
            (secret ? potentialSecretItems : potentialItems).Add(item);
        }
    }
}

// The level HUD's cosmetic token display; its instance exists while a level's HUD does.
public sealed class CosmeticTokenUI : MonoBehaviour
{
    public static CosmeticTokenUI instance;

    private void Awake()
    {
        instance = this;
    }
}
