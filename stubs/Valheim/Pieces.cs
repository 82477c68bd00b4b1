// Stand-in for the game's build pieces (Piece, PieceTable, CraftingStation, WearNTear, Fermenter, CookingStation, EffectList).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A buildable piece: what the build menu shows and what it costs.</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Crafting, Furniture }

    public enum ComfortGroup { None }

    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_primaryTarget;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

/// <summary>The pieces a build tool offers.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

    /// <summary>Host hook: the pieces the build menu shows, those on the table whose Piece is enabled.</summary>
    public List<Piece> GetOffered()
    {
        var offered = new List<Piece>();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (piece && piece.m_enabled) offered.Add(piece);
        }
        return offered;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>A piece's wear; breaking it raises m_onDestroyed, then it goes with its ZDO.</summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone }

    public MaterialType m_materialType;
    public Action m_onDestroyed;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject[] m_fragmentRoots;
    public bool m_autoCreateFragments = true;

    /// <summary>Host hook: the piece breaks.</summary>
    public void Break()
    {
        m_onDestroyed?.Invoke();
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>Turns mead bases into meads over time; here it holds the recipes and timing that others read.</summary>
public class Fermenter : MonoBehaviour
{
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_addedEffects = new EffectList();
    public EffectList m_tapEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
}

/// <summary>Cooks raw food; here it holds the effect of adding to it.</summary>
public class CookingStation : MonoBehaviour
{
    public EffectList m_addEffect = new EffectList();
}

/// <summary>Effects (sounds, particles) played at a spot. Nothing is drawn or heard here, so none are made.</summary>
[Serializable]
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default)
    {
        return new GameObject[0];
    }
}
