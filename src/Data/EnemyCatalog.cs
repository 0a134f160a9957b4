using System;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

namespace GladiatorArena.Data
{
    /// <summary>
    /// Every spawnable monster in the game, whatever its difficulty tier.
    /// Difficulty tiers 1-3 are the game's own spawn groupings (tier 1 = weakest);
    /// display names are the on-prefab enemyName values, with the spawn asset
    /// name as fallback. Monsters registered through REPOLib are marked Modded.
    /// </summary>
    internal static class EnemyCatalog
    {
        /// <summary>All monsters that were not registered through REPOLib.</summary>
        public static List<Entry> VanillaEnemies()
        {
            var list = new List<Entry>();
            foreach (var e in AllEnemies())
                if (!e.Modded) list.Add(e);
            return list;
        }

        public static List<Entry> AllEnemies()
        {
            var list = new List<Entry>();
            var director = EnemyDirector.instance;
            // Before the director exists this returns an empty list, not null.
            if (director == null) return list;

            var registered = new HashSet<EnemySetup>();
            // If REPOLib's list cannot be read, registered stays empty and every monster is
            // treated as vanilla.
            try
            {
                foreach (var s in Enemies.RegisteredEnemies)
                    if (s != null) registered.Add(s);
            }
            catch (Exception e) { Plugin.Log.LogDebug("REPOLib enemy list unavailable: " + e.Message); }

            var seen = new HashSet<EnemySetup>();
            // Tiers are walked weakest first and duplicates are skipped, so a monster listed in
            // several tiers keeps its lowest one.
            var tiers = new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 };
            for (int t = 0; t < tiers.Length; t++)
            {
                var group = tiers[t];
                if (group == null) continue;
                foreach (var setup in group)
                {
                    if (setup == null || !seen.Add(setup)) continue; // a monster can sit in several tiers
                    string assetName = setup.name ?? "";
                    // On-prefab name wins when present (matches in-game captions);
                    // otherwise humanize the spawn asset name.
                    string display = assetName.Replace("Enemy - ", "").Trim();
                    // A failed lookup keeps the asset-derived name and does not drop the entry.
                    try
                    {
                        EnemyParent ep = FindEnemyParent(setup);
                        if (ep != null && !string.IsNullOrWhiteSpace(ep.enemyName))
                            display = ep.enemyName.Trim();
                    }
                    catch (Exception e) { Plugin.Log.LogDebug("Enemy name of " + assetName + ": " + e.Message); }
                    list.Add(new Entry
                    {
                        DisplayName = display, SetupName = assetName,
                        Setup = setup, Tier = t + 1, Modded = registered.Contains(setup)
                    });
                }
            }
            return list;
        }

        /// <summary>Finds the EnemyParent inside a setup's spawn prefabs (it lives on a child, not the root).</summary>
        public static EnemyParent FindEnemyParent(EnemySetup setup)
        {
            if (setup == null || setup.spawnObjects == null) return null;
            foreach (var prefabRef in setup.spawnObjects)
            {
                // Invalid or unloaded references are skipped. The search includes inactive
                // children, and the first prefab with an EnemyParent wins.
                if (prefabRef == null || !prefabRef.IsValid()) continue;
                GameObject go = prefabRef.Prefab;
                if (go == null) continue;
                EnemyParent ep = go.GetComponentInChildren<EnemyParent>(true);
                if (ep != null) return ep;
            }
            return null;
        }

        internal sealed class Entry
        {
            public string DisplayName;
            public string SetupName;
            public EnemySetup Setup;
            public int Tier;
            public bool Modded;
        }
    }
}
