// Stand-in for the Jotunn modding library: the prefab, piece and item managers. They keep the
// plug-ins' own prefabs, put custom pieces and items into the game's registries (ZNetScene,
// ObjectDB) and piece tables, and tell plug-ins when the game's prefabs are loaded.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager s_instance;
        public static PrefabManager Instance => s_instance ?? (s_instance = new PrefabManager());

        /// <summary>Raised each time the game has loaded its prefabs, after pending items and pieces are registered.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_holder;

        /// <summary>For tests and hosts: forgets all managers' state and the event's subscribers.</summary>
        public static void Reset()
        {
            if (s_instance != null && s_instance.m_holder != null) Object.Destroy(s_instance.m_holder);
            s_instance = null;
            OnVanillaPrefabsAvailable = null;
            PieceManager.s_instance = null;
            ItemManager.s_instance = null;
        }

        /// <summary>The plug-ins' own prefab of that name, else ZNetScene's, else ObjectDB's item.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (m_prefabs.TryGetValue(name, out GameObject own) && own != null) return own;
            GameObject found = null;
            if (ZNetScene.instance != null) found = ZNetScene.instance.GetPrefab(name);
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        /// <summary>A copy of source named name, kept under an inactive hidden holder so it never wakes.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject source)
        {
            if (string.IsNullOrEmpty(name) || source == null)
            {
                Jotunn.Logger.LogError("CreateClonedPrefab needs a name and a source (name '" + name + "').");
                return null;
            }
            if (m_prefabs.TryGetValue(name, out GameObject existing) && existing != null)
            {
                Jotunn.Logger.LogWarning("Prefab " + name + " already exists; returning it.");
                return existing;
            }
            if (m_holder == null)
            {
                m_holder = new GameObject("PrefabHolder");
                m_holder.SetActive(false);
                m_holder.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(m_holder);
            }
            GameObject clone = Object.Instantiate(source, m_holder.transform, false);
            clone.name = name;
            m_prefabs[name] = clone;
            return clone;
        }

        /// <summary>Makes a plug-in's prefab findable by GetPrefab; a second prefab of a taken name is refused.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) return;
            if (m_prefabs.TryGetValue(prefab.name, out GameObject existing) && existing != null)
            {
                if (existing != prefab) Jotunn.Logger.LogWarning("Prefab " + prefab.name + " already added.");
                return;
            }
            m_prefabs[prefab.name] = prefab;
        }

        internal void HandlePrefabsLoaded()
        {
            ItemManager.Instance.RegisterAll();
            PieceManager.Instance.RegisterAll();
            Action handlers = OnVanillaPrefabsAvailable;
            if (handlers != null)
                foreach (Action handler in handlers.GetInvocationList())
                {
                    // One failing subscriber doesn't keep the others from running.
                    try { handler(); }
                    catch (Exception ex) { Jotunn.Logger.LogError("OnVanillaPrefabsAvailable handler failed: " + ex); }
                }
            ItemManager.Instance.RegisterAll();
            PieceManager.Instance.RegisterAll();
        }

        internal static bool AddToZNetScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || prefab == null) return false;
            GameObject current = scene.GetPrefab(prefab.name);
            if (current != null && current != prefab)
            {
                Jotunn.Logger.LogWarning("ZNetScene already has a prefab named " + prefab.name + ".");
                return false;
            }
            scene.AddPrefab(prefab);
            return true;
        }

        /// <summary>An item's ItemDrop: ObjectDB first, then ZNetScene, then the plug-ins' own prefabs.</summary>
        internal static ItemDrop FindItemDrop(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (go == null) go = Instance.GetPrefab(name);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }
    }

    public class PieceManager
    {
        internal static PieceManager s_instance;
        public static PieceManager Instance => s_instance ?? (s_instance = new PieceManager());

        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();

        /// <summary>
        /// Registers the piece in ZNetScene when it exists, and in its piece table once that exists
        /// (now, when the prefabs load, or on a later call). False when invalid or the name is taken.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid())
            {
                Jotunn.Logger.LogError("AddPiece: the piece is missing or has no Piece component.");
                return false;
            }
            if (m_pieces.Exists(p => p.PiecePrefab != null && p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Jotunn.Logger.LogWarning("AddPiece: a piece named " + customPiece.PiecePrefab.name + " was already added.");
                return false;
            }
            m_pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            RegisterAll();
            return true;
        }

        /// <summary>The game's category of that name, else one given to the name (101 and up, after the game's values).</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Piece category name is empty.");
            Piece.PieceCategory? known = GetPieceCategory(name);
            if (known.HasValue) return known.Value;
            int next = 100;
            foreach (Piece.PieceCategory v in Enum.GetValues(typeof(Piece.PieceCategory))) next = Math.Max(next, (int)v + 1);
            foreach (Piece.PieceCategory v in m_categories.Values) next = Math.Max(next, (int)v + 1);
            return m_categories[name] = (Piece.PieceCategory)next;
        }

        public Piece.PieceCategory? GetPieceCategory(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Array.IndexOf(Enum.GetNames(typeof(Piece.PieceCategory)), name) >= 0)
                return (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), name);
            return m_categories.TryGetValue(name, out Piece.PieceCategory custom) ? custom : (Piece.PieceCategory?)null;
        }

        /// <summary>Puts the prefab into the table (once) under the category; throws while the table doesn't exist.</summary>
        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            PieceTable table = GetPieceTable(pieceTable);
            if (table == null) throw new Exception("Could not find PieceTable " + pieceTable);
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) throw new Exception("Prefab " + prefab.name + " has no Piece component");
            if (!string.IsNullOrEmpty(category)) piece.m_category = AddPieceCategory(category);
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
        }

        /// <summary>
        /// The loaded table whose object is named name or "_" + name + "PieceTable", or that the item
        /// (tool) of prefab name builds from. Looks through ObjectDB's items, then ZNetScene's prefabs.
        /// </summary>
        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var sources = new List<GameObject>();
            if (ObjectDB.instance != null) sources.AddRange(ObjectDB.instance.m_items);
            if (ZNetScene.instance != null) sources.AddRange(ZNetScene.instance.m_prefabs);
            foreach (GameObject go in sources)
            {
                if (go == null) continue;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                PieceTable built = drop != null && drop.m_itemData?.m_shared != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (built != null && (go.name == name || TableNamed(built, name))) return built;
                PieceTable own = go.GetComponent<PieceTable>();
                if (own != null && TableNamed(own, name)) return own;
            }
            return null;
        }

        private static bool TableNamed(PieceTable t, string name) =>
            t.gameObject.name == name || t.gameObject.name == "_" + name + "PieceTable";

        /// <summary>Puts every added piece wherever it can go now; safe to repeat.</summary>
        internal void RegisterAll()
        {
            foreach (CustomPiece p in m_pieces)
            {
                if (p.PiecePrefab == null) continue;
                p.ResolveRequirements();
                PrefabManager.AddToZNetScene(p.PiecePrefab);
                if (!p.Config.Enabled || GetPieceTable(p.PieceTable) == null) continue;
                try { RegisterPieceInPieceTable(p.PiecePrefab, p.PieceTable, p.Category); }
                catch (Exception ex) { Jotunn.Logger.LogWarning("Piece " + p.PiecePrefab.name + " not put in " + p.PieceTable + ": " + ex.Message); }
            }
        }
    }

    public class ItemManager
    {
        internal static ItemManager s_instance;
        public static ItemManager Instance => s_instance ?? (s_instance = new ItemManager());

        private readonly List<CustomItem> m_items = new List<CustomItem>();

        /// <summary>
        /// Registers the item in ObjectDB and ZNetScene, at once when they exist, else when the
        /// prefabs load. False when invalid or the name is taken.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid())
            {
                Jotunn.Logger.LogError("AddItem: the item is missing or has no ItemDrop component.");
                return false;
            }
            if (m_items.Exists(i => i.ItemPrefab != null && i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Jotunn.Logger.LogWarning("AddItem: an item named " + customItem.ItemPrefab.name + " was already added.");
                return false;
            }
            m_items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            Register(customItem);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (CustomItem i in m_items) Register(i);
        }

        private static void Register(CustomItem item)
        {
            if (item.ItemPrefab == null) return;
            ObjectDB db = ObjectDB.instance;
            if (db != null && !db.m_items.Contains(item.ItemPrefab))
            {
                item.ApplyConfig();
                db.m_items.Add(item.ItemPrefab);
                db.UpdateRegisters();
            }
            PrefabManager.AddToZNetScene(item.ItemPrefab);
        }
    }
}
