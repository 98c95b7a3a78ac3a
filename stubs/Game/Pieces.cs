// Stand-in for the game's own assembly: build pieces and the parts a crafting station is made of.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max, All = 100
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_canBeRemoved = true;
    public PieceCategory m_category = PieceCategory.Misc;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    /// <summary>
    /// These are settings only; the game's component also computes structural support and takes
    /// damage, which this stub never does.
    /// </summary>
    public bool m_supports = true;
    public bool m_noSupportWear;
    public bool m_noRoofWear;
    public float m_health = 100f;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public GameObject m_areaMarker;
    public GameObject m_inUseObject;
    public GameObject m_haveFireObject;
    public Collider m_effectAreaCollider;
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8 }

    public Type m_type = Type.PlayerBase;
}
