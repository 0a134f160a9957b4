/*
 * Declares the mod's settings as static BepInEx config entries and binds each one to the plugin's
 * config file in Init. Each entry gets a section, a key, a default and, for numeric entries, an
 * allowed range. The fields stay null until Init has run, so Init must be called before any entry
 * is read; Plugin.Awake does this first. Other code reads the current setting through each entry's
 * Value. An entry's section comes from its Bind call, not from the header comment it is declared
 * under, so several fields listed under one header end up in a different section of the file.
 */
using BepInEx.Configuration;
using REPOLib.Modules;
using UnityEngine;

// ---------------------------------------------------------------------
// Gladiator Arena - BepInEx configuration
// ---------------------------------------------------------------------
namespace GladiatorArena
{
    /// <summary>
    /// Holds only static state; nothing here rebinds or resets the entries after Init has filled
    /// them.
    /// </summary>
    internal static class GladiatorConfig
    {
        // ---------------------------------------------------- Mode
        public static ConfigEntry<bool> GladiatorModeEnabled;
        /// <summary>
        /// Bound in "1. Mode" with the plain string description overload, like the other mode
        /// switches, so no value range is attached.
        /// </summary>
        public static ConfigEntry<bool> PreventAllOtherSpawns;
        public static ConfigEntry<bool> DisableMonsterDespawn;
        public static ConfigEntry<bool> FullEnergyCrystals;
        public static ConfigEntry<bool> EndLevelOnVictory;

        /// <summary>
        /// Declared apart from the other mode flags but bound in the same "1. Mode" section,
        /// between DisableMonsterDespawn and EndLevelOnVictory.
        /// </summary>
        public static ConfigEntry<bool> AggressiveMonsters;

        // ---------------------------------------------------- Spawn wheels
        public static ConfigEntry<int> MinMonsterCount;
        /// <summary>
        /// Each end of the count wheel has its own 1..25 range, and each range limits only its own
        /// entry.
        /// </summary>
        public static ConfigEntry<int> MaxMonsterCount;
        /// <summary>
        /// Per the descriptions, one player gets LimitedWeaponCount weapons and each extra player
        /// adds WeaponsPerExtraPlayer, so the defaults give 4 weapons for one player and 4 + 2 = 6
        /// for two.
        /// </summary>
        public static ConfigEntry<int> LimitedWeaponCount;
        public static ConfigEntry<int> WeaponsPerExtraPlayer;

        // ---------------------------------------------------- Reward
        public static ConfigEntry<bool> RewardEnabled;
        /// <summary>
        /// Declared under the Reward header but bound in "1. Mode"; its description limits the shop
        /// to health packs, upgrades and energy crystals.
        /// </summary>
        public static ConfigEntry<bool> CleanShop;
        public static ConfigEntry<bool> CleanupArenaWeapons;
        /// <summary>
        /// Also bound in "1. Mode" rather than "4. Reward"; its description applies it only while
        /// Gladiator mode is on.
        /// </summary>
        public static ConfigEntry<bool> DisableLoserArena;

        public static ConfigEntry<bool> CosmeticDropEnabled;
        /// <summary>
        /// Read as a 1-in-N chance, so 4 means 1/4 = 25 %, 1 means every roll and 100 means 1 %.
        /// The lower bound of 1 keeps N from being zero.
        /// </summary>
        public static ConfigEntry<int> CosmeticDropChanceOneIn;
        /// <summary>
        /// Field counts for the four special wheel slots. In the file their keys are
        /// DoublePullFields, TripleThreatFields, QuadMayhemFields and PentaChaosFields, so the
        /// Triple, Quad and Quint field names here differ from the names users see.
        /// </summary>
        public static ConfigEntry<int> DoublePullFields;
        public static ConfigEntry<int> TripleFields;
        public static ConfigEntry<int> QuadFields;
        public static ConfigEntry<int> QuintFields;
        /// <summary>
        /// Described as a per-level cap on every arena item at the truck, counted over all players
        /// and level bonuses together. It ranges from 1 to 60.
        /// </summary>
        public static ConfigEntry<int> MaxTruckItems;
        /// <summary>
        /// 0 is described as keeping vanilla level growth; any other value, up to 100, is the level
        /// from which every level is generated at that size.
        /// </summary>
        public static ConfigEntry<int> MaxLevelSizeLevel;
        /// <summary>
        /// Four independent percent chances, each 0..100, stored under the keys DoublePullPercent,
        /// TripleThreatPercent, QuadMayhemPercent and PentaChaosPercent. The defaults 32, 9, 2 and
        /// 1 add up to 44.
        /// </summary>
        public static ConfigEntry<float> DoublePullChance, TriplePullChance, QuadPullChance, QuintPullChance;

        /// <summary>
        /// Twist chances bound in "6. Twists", each 0..100 percent. Challenge and Swap are
        /// described as per round, Elite and Mystery as per rolled monster group.
        /// </summary>
        public static ConfigEntry<float> ChallengePercent, ElitePercent, MysteryPercent, SwapPercent;
        /// <summary>
        /// Twist switches bound in "6. Twists" with plain string descriptions, all defaulting to
        /// on.
        /// </summary>
        public static ConfigEntry<bool> BountyEnabled, SupplyDropEnabled, KillStreakHeal, WinStreakBonus, MvpBonusRoll;
        /// <summary>
        /// Bounty money in thousands, 0..500; the default 10 stands for $10K, paid once to the team
        /// per its description.
        /// </summary>
        public static ConfigEntry<int> BountyRewardK;
        /// <summary>
        /// Its description ties the Double, Triple, Quad and Penta wheel fields to this switch.
        /// </summary>
        public static ConfigEntry<bool> ExtremeEnabled;
        /// <summary>
        /// Per its description, on makes the odds vary between 1 in 4, 1 in 3 and 1 in 2, and off
        /// uses CosmeticDropChanceOneIn for every roll.
        /// </summary>
        public static ConfigEntry<bool> CosmeticRandomOdds;
        /// <summary>
        /// Upper kill bounds of the reward tiers. With the defaults the descriptions give 1–5 Low,
        /// 6–15 Medium, 16–29 High, 30–49 Extreme, 50–79 Insane, and 80 or more Legendary. Their
        /// minimums rise 1, 2, 3, 4, 5, but each range applies to its own entry only.
        /// </summary>
        public static ConfigEntry<int> RewardLowMaxKills, RewardMediumMaxKills, RewardHighMaxKills,
                                       RewardExtremeMaxKills, RewardInsaneMaxKills;
        /// <summary>
        /// Per-player payouts in $K, each 0..2000, one per tier; Legendary has no kill bound of its
        /// own. With the defaults, 20 kills fall in High and pay $200K per player.
        /// </summary>
        public static ConfigEntry<int> RewardLowPerPlayer, RewardMediumPerPlayer, RewardHighPerPlayer,
                                       RewardExtremePerPlayer, RewardInsanePerPlayer, RewardLegendaryPerPlayer;

        // ---------------------------------------------------- Personal
        public static ConfigEntry<KeyCode> RespawnVoteKey;
        /// <summary>
        /// Range 30..1800 seconds; per its description the timer counts from round start or from
        /// the last respawn vote. It is bound in "1. Mode" despite the Personal header.
        /// </summary>
        public static ConfigEntry<float> RespawnTimerSeconds;
        /// <summary>
        /// Multiplier from 0.1 to 10; 2 is described as lasting twice as long.
        /// </summary>
        public static ConfigEntry<float> WeaponDurabilityMultiplier;
        /// <summary>
        /// Personal scale from 0.5 to 2 for the tracker cards, bound in "5. Personal".
        /// </summary>
        public static ConfigEntry<float> TopTrackerUIScale;
        /// <summary>
        /// Spin time from 1.5 to 15 seconds, bound in "2. Wheels".
        /// </summary>
        public static ConfigEntry<float> WheelSpinDurationSeconds;
        /// <summary>
        /// Delay from 1 to 60 seconds, bound in "1. Mode" despite the Personal header.
        /// </summary>
        public static ConfigEntry<float> RoundStartDelaySeconds;
        /// <summary>
        /// Personal volume from 0 to 1, defaulting to 0.45.
        /// </summary>
        public static ConfigEntry<float> SFXVolume;

        /// <summary>
        /// Each Bind call loads the saved value for its section and key, or writes the default when
        /// the key is missing, and ranged entries are clamped to their AcceptableValueRange.
        /// Section and key together identify a setting, so renaming either makes users fall back to
        /// the default and lose their saved value.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            GladiatorModeEnabled = cfg.Bind("1. Mode", "GladiatorModeEnabled", true,
                "Every level becomes a Gladiator Arena round.");
            PreventAllOtherSpawns = cfg.Bind("1. Mode", "PreventAllOtherSpawns", true,
                "Only the monsters rolled on the wheels exist in the level.");
            DisableMonsterDespawn = cfg.Bind("1. Mode", "DisableMonsterDespawn", true,
                "Arena monsters stay until they are killed (no despawn timer, no respawn after death).");
            AggressiveMonsters = cfg.Bind("1. Mode", "AggressiveMonsters", true,
                "Arena monsters are sent towards the players regularly, so nobody can wait them out.");
            EndLevelOnVictory = cfg.Bind("1. Mode", "EndLevelOnVictory", true,
                "When every pool is cleared, the round is won and the next level starts.");
            // The description is built from two concatenated string literals; both parts end up in
            // the config file as one sentence.
            DisableLoserArena = cfg.Bind("1. Mode", "DisableLoserArena", true,
                        "When the whole team dies, skip the vanilla 'King of the Losers' arena and end the run " +
                "directly (lobby / new run). Only while Gladiator mode is on.");


            CleanShop = cfg.Bind("1. Mode", "CleanShop", true,
                "The shop only sells health packs, upgrades and energy crystals while Gladiator mode is on.");

            ExtremeEnabled = cfg.Bind("1. Mode", "ExtremeEnabled", true,
                "The monster wheel has special fields: Double pull (every player gets 2 different monsters), Triple threat (3) and Quad mayhem (4).");

            // Extreme wheel fields
            DoublePullFields = cfg.Bind("1. Mode", "DoublePullFields", 5,
                new ConfigDescription("Number of Double pull fields on the monster wheel.",
                    new AcceptableValueRange<int>(1, 8)));
            // DoublePullFields needs at least 1 field.
            // The Triple, Quad and Penta counts may be 0, which leaves that field off the wheel.
            TripleFields = cfg.Bind("1. Mode", "TripleThreatFields", 2,
                new ConfigDescription("Number of Triple threat fields on the monster wheel (0 = none).",
                    new AcceptableValueRange<int>(0, 4)));
            // DoublePullChance is stored under the key DoublePullPercent, not under its field
            // name.
            DoublePullChance = cfg.Bind("1. Mode", "DoublePullPercent", 32f,
                new ConfigDescription("Chance of a Double pull round (2 monsters each) in percent.",
                    new AcceptableValueRange<float>(0f, 100f)));
            TriplePullChance = cfg.Bind("1. Mode", "TripleThreatPercent", 9f,
                new ConfigDescription("Chance of a Triple threat round (3 monsters each) in percent.",
                    new AcceptableValueRange<float>(0f, 100f)));
            QuadPullChance = cfg.Bind("1. Mode", "QuadMayhemPercent", 2f,
                new ConfigDescription("Chance of a Quad mayhem round (4 monsters each, at most 12 per monster) in percent.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Defaults to one Quad mayhem field; 0 leaves it off the wheel.
            QuadFields = cfg.Bind("1. Mode", "QuadMayhemFields", 1,
                new ConfigDescription("Number of Quad mayhem fields on the monster wheel (0 = none).",
                    new AcceptableValueRange<int>(0, 4)));
            QuintPullChance = cfg.Bind("1. Mode", "PentaChaosPercent", 1f,
                new ConfigDescription("Chance of a Penta chaos round (5 monsters each, at most 10 per monster) in percent.",
                    new AcceptableValueRange<float>(0f, 100f)));
            QuintFields = cfg.Bind("1. Mode", "PentaChaosFields", 1,
                new ConfigDescription("Number of Penta chaos fields on the monster wheel (0 = none).",
                    new AcceptableValueRange<int>(0, 4)));

            // First entry of "6. Twists"; its description names five challenges and says the
            // harder ones pay a money bonus.
            ChallengePercent = cfg.Bind("6. Twists", "ChallengePercent", 35f,
                new ConfigDescription("Chance per round of a challenge: Low gravity, Frenzy, Marked, Thick skin or Second life. Harder challenges pay a money bonus.",
                    new AcceptableValueRange<float>(0f, 100f)));
            ElitePercent = cfg.Bind("6. Twists", "ElitePercent", 20f,
                new ConfigDescription("Chance per rolled monster group that one of them is an Elite: double health, glows orange, counts as 3 kills.",
                    new AcceptableValueRange<float>(0f, 100f)));
            MysteryPercent = cfg.Bind("6. Twists", "MysteryPercent", 12f,
                new ConfigDescription("Chance per rolled monster group that the wheel lands on a Mystery field: the monster stays hidden on the tracker until the first one dies.",
                    new AcceptableValueRange<float>(0f, 100f)));
            SwapPercent = cfg.Bind("6. Twists", "SwapPercent", 10f,
                new ConfigDescription("Multiplayer: chance per round that two players swap their rolled monsters after the wheels stop.",
                    new AcceptableValueRange<float>(0f, 100f)));
            BountyEnabled = cfg.Bind("6. Twists", "BountyEnabled", true,
                "One random arena monster per round carries a bounty (gold glow). Killing it pays extra money.");
            // Range 0..500, so the bounty can be turned down to nothing without turning
            // BountyEnabled off.
            BountyRewardK = cfg.Bind("6. Twists", "BountyRewardK", 10,
                new ConfigDescription("Bounty money in $K, paid once to the team.",
                    new AcceptableValueRange<int>(0, 500)));
            SupplyDropEnabled = cfg.Bind("6. Twists", "SupplyDropEnabled", true,
                "When half of all arena monsters are dead, a supply drop (health pack + grenade) lands next to a random player.");
            KillStreakHeal = cfg.Bind("6. Twists", "KillStreakHeal", true,
                "3 team kills within 20 seconds heal every living player by 10 HP (at most once per minute).");
            WinStreakBonus = cfg.Bind("6. Twists", "WinStreakBonus", true,
                "Every arena cleared in a row adds +10% to the money reward (max +50%). Failing an arena resets it.");
            MvpBonusRoll = cfg.Bind("6. Twists", "MvpBonusRoll", true,
                "After a cleared arena the player with the most kills is MVP and gets an extra 1 in 2 roll for a cosmetic token.");
            // The lower bound of 30 seconds keeps the respawn vote from appearing almost
            // immediately after a round starts.
            RespawnTimerSeconds = cfg.Bind("1. Mode", "RespawnTimerSeconds", 300f,
                new ConfigDescription("Anti-softlock: if monsters are still left this many seconds after the round started (or after the last respawn vote), the respawn vote panel appears.",
                    new AcceptableValueRange<float>(30f, 1800f)));
            // Defaults to KeyCode.P and sits in "5. Personal", unlike the timer it belongs to.
            RespawnVoteKey = cfg.Bind("5. Personal", "RespawnVoteKey", KeyCode.P,
                "Key to vote for respawning the remaining monsters when the respawn panel is shown.");
            RoundStartDelaySeconds = cfg.Bind("1. Mode", "RoundStartDelaySeconds", 6f,
                new ConfigDescription("Seconds after the level start before the wheels appear.",
                    new AcceptableValueRange<float>(1f, 60f)));

            // Wheels
            MinMonsterCount = cfg.Bind("2. Wheels", "MinMonsterCount", 1,
                new ConfigDescription("Lowest number on the count wheel.",
                    new AcceptableValueRange<int>(1, 25)));
            // The default of 25 is the top of the range, so the default wheel spans the full
            // 1..25.
            MaxMonsterCount = cfg.Bind("2. Wheels", "MaxMonsterCount", 25,
                new ConfigDescription("Highest number on the count wheel.",
                    new AcceptableValueRange<int>(1, 25)));
            WheelSpinDurationSeconds = cfg.Bind("2. Wheels", "WheelSpinDurationSeconds", 4.5f,
                new ConfigDescription("How long the monster wheel spins.",
                    new AcceptableValueRange<float>(1.5f, 15f)));
            // Default 5, range 0..100.
            MaxLevelSizeLevel = cfg.Bind("1. Mode", "MaxLevelSizeLevel", 5,
                new ConfigDescription("Levels stop growing at this level: from here on every level is generated as big as this one (0 = vanilla growth). Keeps the monsters easy to find.",
                    new AcceptableValueRange<int>(0, 100)));
            MaxTruckItems = cfg.Bind("3. Weapons", "MaxTruckItems", 25,
                new ConfigDescription("Most arena items that can spawn at the truck in one level, all players and level bonuses together.",
                    new AcceptableValueRange<int>(1, 60)));
            // 0 is allowed, which per the description spawns no weapons for a single player.
            LimitedWeaponCount = cfg.Bind("3. Weapons", "LimitedWeaponCount", 4,
                new ConfigDescription("Weapons that spawn at the truck for one player. Choose wisely.",
                    new AcceptableValueRange<int>(0, 20)));
            WeaponsPerExtraPlayer = cfg.Bind("3. Weapons", "WeaponsPerExtraPlayer", 2,
                new ConfigDescription("Extra weapons for every additional player (2 players with defaults = 6 weapons).",
                    new AcceptableValueRange<int>(0, 10)));
            // Per its description, arena weapons are never saved into the truck inventory and
            // leftovers are removed at the next round.
            CleanupArenaWeapons = cfg.Bind("3. Weapons", "CleanupArenaWeapons", true,
                "Arena weapons stay in their level: they are never saved into the truck inventory, and leftovers are removed when a new round starts.");
            WeaponDurabilityMultiplier = cfg.Bind("3. Weapons", "WeaponDurabilityMultiplier", 1f,
                new ConfigDescription("Battery durability of the arena weapons (2 = lasts twice as long).",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            // Declared among the mode flags but bound in "3. Weapons".
            FullEnergyCrystals = cfg.Bind("3. Weapons", "FullEnergyCrystals", true,
                "The charging station in the truck starts fully charged.");

            // Reward
            CosmeticDropEnabled = cfg.Bind("4. Reward", "CosmeticDropEnabled", true,
                "When the arena is cleared, roll for a cosmetic token. Its rarity follows the reward tier (Low = Common, Medium = Uncommon, High = Rare, Extreme and up = Ultra Rare; better tiers also get better odds). Spend it at the game's cosmetic machine.");
            CosmeticRandomOdds = cfg.Bind("4. Reward", "CosmeticRandomOdds", true,
                "The cosmetic roll changes its odds every time: 1 in 4, 1 in 3 or 1 in 2 (two token fields). Off = always CosmeticDropChanceOneIn.");
            // Default 4 gives 25 %, matching the description's example.
            CosmeticDropChanceOneIn = cfg.Bind("4. Reward", "CosmeticDropChanceOneIn", 4,
                new ConfigDescription("Drop chance is 1 in this number (4 = 25%).",
                    new AcceptableValueRange<int>(1, 100)));
            RewardEnabled = cfg.Bind("4. Reward", "RewardEnabled", true,
                "When the level is completed, the team gets money for every monster killed in the arena (paid per player).");
            // Tier bounds use mixed key styles (LowUpToKills, MediumUpToKills, then HighMaxKills
            // and so on); these keys are what the file stores.
            RewardLowMaxKills = cfg.Bind("4. Reward", "LowUpToKills", 5,
                new ConfigDescription("1 up to this many kills = Low reward.",
                    new AcceptableValueRange<int>(1, 100)));
            RewardMediumMaxKills = cfg.Bind("4. Reward", "MediumUpToKills", 15,
                new ConfigDescription("Up to this many kills = Medium reward.",
                    new AcceptableValueRange<int>(2, 200)));
            RewardHighMaxKills = cfg.Bind("4. Reward", "HighMaxKills", 29,
                new ConfigDescription("Up to this many kills = High reward.",
                    new AcceptableValueRange<int>(3, 300)));
            RewardExtremeMaxKills = cfg.Bind("4. Reward", "ExtremeMaxKills", 49,
                new ConfigDescription("Up to this many kills = Extreme reward.",
                    new AcceptableValueRange<int>(4, 400)));
            RewardInsaneMaxKills = cfg.Bind("4. Reward", "InsaneMaxKills", 79,
                new ConfigDescription("Up to this many kills = Insane reward. More = Legendary reward.",
                    new AcceptableValueRange<int>(5, 500)));
            RewardLowPerPlayer = cfg.Bind("4. Reward", "LowRewardK", 50,
                new ConfigDescription("Low reward per player, in $K (50 = $50K).",
                    new AcceptableValueRange<int>(0, 2000)));
            RewardMediumPerPlayer = cfg.Bind("4. Reward", "MediumRewardK", 100,
                new ConfigDescription("Medium reward per player, in $K.",
                    new AcceptableValueRange<int>(0, 2000)));
            // Pay keys also mix styles (LowRewardK, MediumRewardK, then HighPayK onward); changing
            // them would reset users' values.
            RewardHighPerPlayer = cfg.Bind("4. Reward", "HighPayK", 200,
                new ConfigDescription("High reward per player, in $K.",
                    new AcceptableValueRange<int>(0, 2000)));
            RewardExtremePerPlayer = cfg.Bind("4. Reward", "ExtremePayK", 350,
                new ConfigDescription("Extreme reward per player, in $K.",
                    new AcceptableValueRange<int>(0, 2000)));
            RewardInsanePerPlayer = cfg.Bind("4. Reward", "InsanePayK", 600,
                new ConfigDescription("Insane reward per player, in $K.",
                    new AcceptableValueRange<int>(0, 2000)));
            // The cap of 2000 means at most $2M per player for any tier.
            RewardLegendaryPerPlayer = cfg.Bind("4. Reward", "LegendaryPayK", 1000,
                new ConfigDescription("Legendary reward per player, in $K (1000 = $1M).",
                    new AcceptableValueRange<int>(0, 2000)));

            // Personal UI settings
            TopTrackerUIScale = cfg.Bind("5. Personal", "TopTrackerUIScale", 1f,
                new ConfigDescription("Size of the monster tracker cards (only for you).",
                    new AcceptableValueRange<float>(0.5f, 2f)));
            // Personal setting bound in "5. Personal", defaulting to 0.45.
            SFXVolume = cfg.Bind("5. Personal", "SFXVolume", 0.45f,
                new ConfigDescription("Volume of the arena sounds (only for you).",
                    new AcceptableValueRange<float>(0f, 1f)));
        }
    }
}
