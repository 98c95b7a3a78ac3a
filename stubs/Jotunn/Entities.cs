// Stand-in for the Jotunn modding library: custom pieces and items, which wrap a prefab and apply
// their config (names, icon, build costs) to the game's components on it.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A buildable piece made by a plug-in.</summary>
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public PieceConfig Config { get; }
        /// <summary>Recorded only: the stand-in's prefabs hold no placeholder references to fix.</summary>
        public bool FixReference { get; set; }

        private bool m_requirementsResolved;

        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab;
            FixReference = fixReference;
            Config = config ?? new PieceConfig();
            PieceTable = Config.PieceTable;
            Category = Config.Category;
            if (prefab != null) Piece = prefab.GetComponent<Piece>();
            if (Piece == null)
            {
                Jotunn.Logger.LogError("CustomPiece " + (prefab != null ? prefab.name : "(null)") + " has no Piece component.");
                return;
            }
            if (Config.Name != null) Piece.m_name = Config.Name;
            if (Config.Description != null) Piece.m_description = Config.Description;
            if (Config.Icon != null) Piece.m_icon = Config.Icon;
            if (!string.IsNullOrEmpty(Category)) Piece.m_category = PieceManager.Instance.AddPieceCategory(Category);
            ResolveRequirements();
        }

        public bool IsValid() => PiecePrefab != null && Piece != null;

        /// <summary>
        /// Turns the config's requirements into the piece's resources. Items the game hasn't loaded
        /// yet are left out and looked up again on the next call; returns true once all are found.
        /// </summary>
        internal bool ResolveRequirements()
        {
            if (m_requirementsResolved || Piece == null) return true;
            var reqs = Config.Requirements;
            if (reqs == null || reqs.Length == 0) return m_requirementsResolved = true;
            var resources = new List<Piece.Requirement>();
            bool all = true;
            foreach (RequirementConfig rc in reqs)
            {
                if (rc == null) continue;
                ItemDrop drop = PrefabManager.FindItemDrop(rc.Item);
                if (drop == null) { all = false; continue; }
                resources.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = rc.Amount,
                    m_amountPerLevel = rc.AmountPerLevel,
                    m_recover = rc.Recover
                });
            }
            Piece.m_resources = resources.ToArray();
            return m_requirementsResolved = all;
        }
    }

    /// <summary>An item made by a plug-in.</summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }
        /// <summary>Recorded only: the stand-in's prefabs hold no placeholder references to fix.</summary>
        public bool FixReference { get; set; }

        public CustomItem(GameObject prefab, bool fixReference, ItemConfig config)
        {
            ItemPrefab = prefab;
            FixReference = fixReference;
            Config = config ?? new ItemConfig();
            if (prefab != null) ItemDrop = prefab.GetComponent<ItemDrop>();
            if (ItemDrop == null)
            {
                Jotunn.Logger.LogError("CustomItem " + (prefab != null ? prefab.name : "(null)") + " has no ItemDrop component.");
                return;
            }
            ApplyConfig();
        }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null;

        internal void ApplyConfig()
        {
            var shared = ItemDrop != null && ItemDrop.m_itemData != null ? ItemDrop.m_itemData.m_shared : null;
            if (shared == null) return;
            if (Config.Name != null) shared.m_name = Config.Name;
            if (Config.Description != null) shared.m_description = Config.Description;
        }
    }
}
