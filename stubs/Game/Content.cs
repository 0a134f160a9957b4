// Stand-in for the game's content (its levels, monsters and items): headless, invented names.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

// Creates the stand-in's own levels, monsters (as prefab assets) and items once, at boot.
internal static class Content
{
    // Every item of the game, for the shop and for REPOLib's item list.
    internal static readonly List<Item> AllItems = new List<Item>();

    internal static void Create(RunManager run, EnemyDirector director)
    {
        run.levels.Add(MakeLevel("Level - Foundry"));
        run.levels.Add(MakeLevel("Level - Greenhouse"));
        run.levels.Add(MakeLevel("Level - Cistern"));
        run.levelShop = MakeLevel("Level - Trading Post");
        run.levelLobby = MakeLevel("Level - Waiting Room");
        run.levelTutorial = MakeLevel("Level - Training Yard");
        run.levelArena.Add(MakeLevel("Level - Pit"));

        director.enemiesDifficulty1.Add(MakeMonster("Bramble Imp", 40, new Color(0.4f, 0.7f, 0.2f)));
        director.enemiesDifficulty1.Add(MakeMonster("Sludge Hopper", 60, new Color(0.5f, 0.4f, 0.2f)));
        director.enemiesDifficulty2.Add(MakeMonster("Lantern Wraith", 100, new Color(0.9f, 0.8f, 0.3f)));
        director.enemiesDifficulty2.Add(MakeMonster("Rust Hound", 120, new Color(0.7f, 0.3f, 0.1f)));
        director.enemiesDifficulty3.Add(MakeMonster("Iron Matron", 200, new Color(0.4f, 0.4f, 0.5f)));
        // One monster as another mod adds it: registered through REPOLib into a tier.
        EnemySetup modded = MakeMonster("Pocket Gremlin", 80, new Color(0.6f, 0.2f, 0.7f));
        director.enemiesDifficulty2.Add(modded);
        REPOLib.Modules.Enemies.RegisteredEnemies.Add(modded);

        MakeItem("Item Gun Rivet Pistol", "Rivet Pistol", SemiFunc.itemType.gun, true);
        MakeItem("Item Gun Scattergun", "Scattergun", SemiFunc.itemType.gun_shotgun, true);
        MakeItem("Item Melee Pipe Wrench", "Pipe Wrench", SemiFunc.itemType.melee, false);
        MakeItem("Item Grenade Firecracker", "Firecracker Grenade", SemiFunc.itemType.grenade, false);
        MakeItem("Item Grenade Stunburst", "Stunburst Grenade", SemiFunc.itemType.grenade, false);
        MakeItem("Item Mine Spike", "Spike Mine", SemiFunc.itemType.mine, false);
        MakeItem("Item Health Kit Field", "Field Health Kit", SemiFunc.itemType.healthPack, false);
        MakeItem("Item Power Crystal", "Power Crystal", SemiFunc.itemType.power_crystal, false);
    }

    private static Level MakeLevel(string name)
    {
        Level level = ScriptableObject.CreateInstance<Level>();
        level.name = name;
        return level;
    }

    // Prefab: root "Enemy - <Name>" (EnemyParent, PhotonView) > "Enable" (Enemy, EnemyHealth,
    // NavMeshAgent, EnemyNavMeshAgent; off while despawned) > "Center" 1 m up and "Mesh" (renderer).
    private static EnemySetup MakeMonster(string name, int health, Color color)
    {
        var root = new GameObject("Enemy - " + name);
        EnemyParent parent = root.AddComponent<EnemyParent>();
        root.AddComponent<PhotonView>();
        parent.enemyName = name;

        var enable = new GameObject("Enable");
        enable.transform.SetParent(root.transform, false);
        enable.SetActive(false);
        Enemy enemy = enable.AddComponent<Enemy>();
        EnemyHealth enemyHealth = enable.AddComponent<EnemyHealth>();
        enable.AddComponent<NavMeshAgent>();
        enable.AddComponent<EnemyNavMeshAgent>();

        var center = new GameObject("Center");
        center.transform.SetParent(enable.transform, false);
        center.transform.localPosition = new Vector3(0f, 1f, 0f);

        var mesh = new GameObject("Mesh");
        mesh.transform.SetParent(enable.transform, false);
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f)) };
        mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = color };

        parent.Enemy = enemy;
        parent.EnableObject = enable;
        enemy.Health = enemyHealth;
        enemy.EnemyParent = parent;
        enemy.CenterTransform = center.transform;
        enemyHealth.enemy = enemy;
        enemyHealth.health = health;
        enemyHealth.healthCurrent = health;
        Engine.MarkPrefab(root);

        EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = "Enemy - " + name;
        setup.spawnObjects.Add(new PrefabRef { Prefab = root });
        return setup;
    }

    // Prefab: root with ItemAttributes and PhysGrabObject, plus an ItemBattery for guns.
    private static void MakeItem(string assetName, string itemName, SemiFunc.itemType type, bool battery)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = assetName;
        item.itemName = itemName;
        item.itemType = type;

        var root = new GameObject(assetName);
        root.AddComponent<ItemAttributes>().item = item;
        root.AddComponent<PhysGrabObject>();
        if (battery) root.AddComponent<ItemBattery>();
        Engine.MarkPrefab(root);
        item.prefab = root;
        AllItems.Add(item);
    }
}
