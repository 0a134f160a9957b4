// Stand-in for the game's stats and meta state (StatsManager, MetaManager): headless, invented
// content.
using System;
using System.Collections.Generic;
using UnityEngine;

// The run's saved numbers: currency, purchases and the items the team owns.
public sealed class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    public Dictionary<string, int> runStats = new Dictionary<string, int>
    {
        ["currency"] = 0,                       // run currency, in thousands
        ["chargingStationChargeTotal"] = 10,
    };
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int> { ["Item Power Crystal"] = 1 };
    // Owned item instance name -> item asset name.
    public Dictionary<string, string> item = new Dictionary<string, string>();
    public Dictionary<string, int> itemStatBattery = new Dictionary<string, int>();
    public List<string> takenItemNames = new List<string>();

    private void Awake()
    {
        instance = this;
    }
}

// Progress kept between runs: the cosmetic tokens, written by Save.
public sealed class MetaManager : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare, UltraRare }

    public static MetaManager instance;

    public List<int> cosmeticTokens = new List<int>();
    // How often the meta state was saved.
    public int SaveCount;

    private void Awake()
    {
        instance = this;
    }

    public void CosmeticTokenAdd(Rarity rarity)
    {
        cosmeticTokens.Add((int)rarity);
        Save();
    }

    public void Save()
    {
        SaveCount++;
        Console.WriteLine("[meta] saved");
    }
}
