// Stand-in for the game's own assembly: characters, the local player, status effects and input gating.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    /// <summary>Effects with no time to live (such as equip effects) never run out.</summary>
    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public virtual string GetTooltipString() => m_tooltip;
}

public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
    /// <summary>Fraction added to the base drain/usage: -0.25 takes a quarter off.</summary>
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;

    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) => drain += baseDrain * m_runStaminaDrainModifier;

    public virtual void ModifyJumpStaminaUsage(float baseUsage, ref float usage) => usage += baseUsage * m_jumpStaminaUseModifier;

    public override string GetTooltipString()
    {
        string text = m_tooltip ?? "";
        if (m_addMaxCarryWeight != 0f) text += $"\nMax carry weight {m_addMaxCarryWeight:+0;-0} kg";
        if (m_runStaminaDrainModifier != 0f) text += $"\nRun stamina drain {m_runStaminaDrainModifier * 100f:+0;-0}%";
        if (m_jumpStaminaUseModifier != 0f) text += $"\nJump stamina use {m_jumpStaminaUseModifier * 100f:+0;-0}%";
        return text.TrimStart('\n');
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_dead;
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public virtual bool IsDead() => m_dead;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Adds a copy of the template, set up on this character, and returns the copy.</summary>
    public StatusEffect AddStatusEffect(StatusEffect template)
    {
        if (template == null) return null;
        StatusEffect se = UnityEngine.Object.Instantiate(template);
        se.name = template.name;
        se.Setup(this);
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(StatusEffect se)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        UnityEngine.Object.Destroy(se);
        return true;
    }

    protected virtual void Update()
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(Time.deltaTime);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory(8, 4);
    private readonly Dictionary<ItemDrop.ItemData, StatusEffect> m_equipEffects = new Dictionary<ItemDrop.ItemData, StatusEffect>();

    protected virtual void Awake()
    {
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Equips an item held in the inventory, replacing any equipped item of the same type, and starts its equip effect.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        if (item.m_equipped) return true;
        foreach (ItemDrop.ItemData other in new List<ItemDrop.ItemData>(m_equipEffects.Keys))
            if (other.m_shared.m_itemType == item.m_shared.m_itemType) UnequipItem(other);
        item.m_equipped = true;
        StatusEffect se = item.m_shared.m_equipStatusEffect != null ? AddStatusEffect(item.m_shared.m_equipStatusEffect) : null;
        m_equipEffects[item] = se;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (m_equipEffects.TryGetValue(item, out StatusEffect se))
        {
            m_equipEffects.Remove(item);
            RemoveStatusEffect(se);
        }
    }

    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_equipEffects.Keys))
            if (!m_inventory.ContainsItem(item)) UnequipItem(item);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public long m_playerID;
    public string m_playerName = "Player";
    public float m_maxCarryWeight = 300f;
    public float m_placeDistance = 2.5f;

    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly List<Piece> m_buildPieces = new List<Piece>();
    private GameObject m_selectedPiece;
    private GameObject m_ghostSource;
    private GameObject m_placementGhost;

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    private void AddKnownPiece(Piece piece)
    {
        if (piece != null) m_knownRecipes.Add(piece.m_name);
    }

    /// <summary>Refreshes the known pieces of the Hammer's table.</summary>
    private void UpdateAvailablePiecesList()
    {
        m_buildPieces.Clear();
        GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
        PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
        if (table == null) return;
        foreach (GameObject go in table.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && m_knownRecipes.Contains(piece.m_name)) m_buildPieces.Add(piece);
        }
    }

    /// <summary>Selects a piece (its GameObject prefab or its Piece) for building; null clears the selection.</summary>
    public void SetSelectedPiece(UnityEngine.Object piece)
    {
        m_selectedPiece = piece is Piece p ? p.gameObject : piece as GameObject;
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        foreach (StatusEffect se in m_statusEffects)
            if (se is SE_Stats stats) stats.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public float GetRunStaminaDrain(float baseDrain, Vector3 dir)
    {
        float drain = baseDrain;
        foreach (StatusEffect se in m_statusEffects)
            if (se is SE_Stats stats) stats.ModifyRunStaminaDrain(baseDrain, ref drain, dir);
        return drain;
    }

    public float GetJumpStaminaUsage(float baseUsage)
    {
        float usage = baseUsage;
        foreach (StatusEffect se in m_statusEffects)
            if (se is SE_Stats stats) stats.ModifyJumpStaminaUsage(baseUsage, ref usage);
        return usage;
    }

    private Vector3 GetPlacementPoint() => transform.position + transform.rotation * Vector3.forward * m_placeDistance;

    protected override void Update()
    {
        base.Update();
        UpdatePlacementGhost();
    }

    /// <summary>Keeps one copy of the selected piece ahead of the player while a piece is selected.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost()
    {
        if (m_placementGhost != null && m_ghostSource != m_selectedPiece)
        {
            UnityEngine.Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        if (m_selectedPiece == null)
        {
            m_placementGhost = null;
            m_ghostSource = null;
            return;
        }
        if (m_placementGhost == null)
        {
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = UnityEngine.Object.Instantiate(m_selectedPiece); }
            finally { ZNetView.m_forceDisableInit = false; }
            m_placementGhost.name = m_selectedPiece.name;
            m_ghostSource = m_selectedPiece;
        }
        m_placementGhost.transform.position = GetPlacementPoint();
        m_placementGhost.transform.rotation = transform.rotation;
    }

    private void OnDestroy()
    {
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class PlayerController : MonoBehaviour
{
    /// <summary>True while an inventory-like window holds the input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InInventoryEtc() => InventoryGui.IsVisible();
}
