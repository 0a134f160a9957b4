// Stand-in for the game's enemies (EnemySetup, PrefabRef, EnemyDirector, EnemyParent, Enemy,
// EnemyHealth, EnemyNavMeshAgent, EnemyValuable): headless, invented content.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

// A monster kind: the prefabs one spawn of it instantiates.
public sealed class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

// A reference to a prefab asset.
[Serializable]
public sealed class PrefabRef
{
    public GameObject Prefab;

    public bool IsValid() => Prefab != null;
}

// Knows the monsters by difficulty tier, decides how many spawn with a level and spawns them,
// and sends monsters to investigate a point.
public sealed class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public int totalAmount;
    // The regular enemies of the current level (arena monsters are not in it).
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    // Every point SetInvestigate was called with.
    public List<Vector3> investigatePoints = new List<Vector3>();

    private void Awake()
    {
        instance = this;
    }

    // How many regular enemies spawn with the level now being built.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        totalAmount = 2 + SemiFunc.RunGetLevelsCompleted();
    }

    // Spawns totalAmount random monsters at path points far from the truck.
    internal void SpawnLevelEnemies(LevelGenerator level)
    {
        enemiesSpawned.Clear();
        var setups = new List<EnemySetup>();
        setups.AddRange(enemiesDifficulty1);
        setups.AddRange(enemiesDifficulty2);
        setups.AddRange(enemiesDifficulty3);
        var far = new List<LevelPoint>();
        foreach (LevelPoint point in level.LevelPathPoints)
            if (!point.Truck && Vector3.Distance(point.transform.position, level.LevelPathTruck.transform.position) >= 30f)
                far.Add(point);
        if (setups.Count == 0 || far.Count == 0) return;
        for (int i = 0; i < totalAmount; i++)
        {
            EnemySetup setup = setups[Random.Range(0, setups.Count)];
            Vector3 position = far[Random.Range(0, far.Count)].transform.position;
            enemiesSpawned.AddRange(Spawn(setup, position, Quaternion.identity, false));
        }
    }

    // Instantiates each valid prefab of the setup at the point, spawned unless spawnDespawned.
    internal static List<EnemyParent> Spawn(EnemySetup setup, Vector3 position, Quaternion rotation, bool spawnDespawned)
    {
        var parents = new List<EnemyParent>();
        foreach (PrefabRef prefab in setup.spawnObjects)
        {
            if (prefab == null || !prefab.IsValid()) continue;
            GameObject go = Instantiate(prefab.Prefab, position, rotation);
            EnemyParent parent = go.GetComponentInChildren<EnemyParent>(true);
            if (parent == null) continue;
            if (!spawnDespawned) parent.Spawn();
            parents.Add(parent);
        }
        return parents;
    }

    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
    {
        investigatePoints.Add(position);
        Console.WriteLine(FormattableString.Invariant($"[director] investigate ({position.x:0.0}, {position.y:0.0}, {position.z:0.0})"));
    }
}

// The root of a spawned monster: switches its enable object on and off as it spawns and
// despawns, and runs the vanilla despawn and respawn timers.
public sealed class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public bool Spawned;
    public Enemy Enemy;
    public GameObject EnableObject;
    public float SpawnedTimeMin = 120f;
    public float SpawnedTimeMax = 200f;
    public float SpawnedTimer;
    public float DespawnedTimeMin = 20f;
    public float DespawnedTimeMax = 40f;
    public float DespawnedTimer;

    private void Awake()
    {
        DespawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
    }

    private void Update()
    {
        if (Spawned)
        {
            SpawnedTimer -= Time.deltaTime;
            if (SpawnedTimer <= 0f) Despawn();
        }
        else
        {
            DespawnedTimer -= Time.deltaTime;
            if (DespawnedTimer <= 0f) Spawn();
        }
    }

    public void Spawn()
    {
        Spawned = true;
        EnableObject.SetActive(true);
        EnemyHealth health = Enemy.Health;
        health.healthCurrent = health.health;
        health.dead = false;
        SpawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        Spawned = false;
        EnableObject.SetActive(false);
        DespawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
    }
}

// The monster itself (on the enable object).
public sealed class Enemy : MonoBehaviour
{
    public EnemyHealth Health;
    public EnemyParent EnemyParent;
    public bool HasHealth = true;
    public Transform CenterTransform;
}

// A monster's health; at 0 it dies, leaves an orb and despawns.
public sealed class EnemyHealth : MonoBehaviour
{
    public bool dead;
    public Enemy enemy;
    // The maximum.
    public int health = 100;
    public int healthCurrent;

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead) return;
        healthCurrent -= _damage;
        if (healthCurrent <= 0) Death(_hurtDirection);
    }

    // The host's death.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Death(Vector3 _deathDirection)
    {
        DeathRPC();
    }

    // What every peer runs for a death.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeathRPC()
    {
        dead = true;
        healthCurrent = 0;
        var orb = new GameObject("Enemy Valuable");
        orb.transform.position = enemy.CenterTransform.position;
        orb.AddComponent<EnemyValuable>();
        enemy.EnemyParent.Despawn();
    }
}

// The monster's navigation settings.
public sealed class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 3.5f;
    public float DefaultAcceleration = 8f;
}

// The orb a dead monster leaves behind.
public sealed class EnemyValuable : MonoBehaviour
{
    // The stand-in's orb carries no value logic; Start exists because the game's orb starts here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}
