// Stand-in for the Jotunn modding library: the plain settings objects that describe a custom
// piece, a custom item and one build requirement.
using System;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>How a custom piece is named, where it is built and what it costs.</summary>
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Piece table name, e.g. "Hammer" (the tool's item name or the table object's name).</summary>
        public string PieceTable { get; set; }
        /// <summary>Build-menu category; a name the game doesn't know becomes a new category.</summary>
        public string Category { get; set; }
        public Sprite Icon { get; set; }
        /// <summary>A disabled piece is registered with the game but not put into its piece table.</summary>
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(RequirementConfig requirement)
        {
            if (requirement == null) return;
            var list = Requirements ?? new RequirementConfig[0];
            Array.Resize(ref list, list.Length + 1);
            list[list.Length - 1] = requirement;
            Requirements = list;
        }
    }

    /// <summary>How a custom item is named.</summary>
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
    }

    /// <summary>One material a piece costs: the item's prefab name and how many.</summary>
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        /// <summary>Whether removing the piece gives the material back.</summary>
        public bool Recover { get; set; }

        public RequirementConfig() { }

        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }
}
