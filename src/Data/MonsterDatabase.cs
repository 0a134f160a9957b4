using System.Collections.Generic;
using UnityEngine;

namespace GladiatorArena.Data
{
    /// <summary>
    /// The monsters the wheel may roll, taken from the game's own catalogue, and the special fields
    /// that share the wheel with them. A monster's id is its spawn setup's asset name, which is the
    /// same on every client, so it can travel in the round setup.
    /// </summary>
    internal static class MonsterDatabase
    {
        /// <summary>
        /// Monsters registered through REPOLib stay off the wheel. Empty before the enemy director
        /// exists.
        /// </summary>
        public static List<MonsterInfo> Available()
        {
            var list = new List<MonsterInfo>();
            foreach (var e in EnemyCatalog.VanillaEnemies())
                list.Add(new MonsterInfo
                {
                    Id = e.SetupName, Name = e.DisplayName, Tier = e.Tier,
                    Match = new[] { e.DisplayName, e.SetupName }, Setup = e.Setup
                });
            return list;
        }

        /// <summary>
        /// Never null, since callers read Setup, Name and Accent without a check. An id this game
        /// does not have (a client without that monster) comes back named by the id and without a
        /// setup, so its pool empties instead of holding the round open.
        /// </summary>
        public static MonsterInfo ById(string id)
        {
            switch (id)
            {
                case "!double": return Special(id, "Double pull");
                case "!triple": return Special(id, "Triple threat");
                case "!quad": return Special(id, "Quad mayhem");
                case "!quint": return Special(id, "Penta chaos");
                case "!mystery": return Special(id, "Mystery");
            }
            foreach (var m in Available())
                if (m.Id == id) return m;
            return Special(id, id);
        }

        private static MonsterInfo Special(string id, string name) => new MonsterInfo { Id = id, Name = name, Match = new[] { name } };

        public static bool IsSpecial(string id) => id != null && id.StartsWith("!");

        /// <summary>The field's colour, matching the painted badges of SpecialIcons.</summary>
        public static Color SpecialColor(string id)
        {
            switch (id)
            {
                case "!double": return GladiatorColors.Orange;
                case "!triple": return GladiatorColors.Blood;
                case "!quad": return GladiatorColors.CoinPurple;
                case "!quint": return GladiatorColors.Gold;
                case "!mystery": return GladiatorColors.Cyan;
                default: return GladiatorColors.TextDim;
            }
        }
    }
}
