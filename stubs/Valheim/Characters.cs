// Stand-in for the game's creatures and players (Character, Humanoid, Player): plain bodies whose state is on their ZDO.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A creature or player. The live ones are listed from Awake to OnDestroy.</summary>
public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 5f;
    public float m_health = 10f;
    public Transform m_head;

    protected ZNetView m_nview;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected ZDO Zdo()
    {
        if (!m_nview) m_nview = GetComponent<ZNetView>();
        return m_nview ? m_nview.GetZDO() : null;
    }

    public ZDOID GetZDOID() => Zdo()?.m_uid ?? ZDOID.None;

    public bool IsTamed() => Zdo()?.GetBool(ZDOVars.s_tamed) ?? false;

    public void SetTamed(bool tamed) => Zdo()?.Set(ZDOVars.s_tamed, tamed);

    public int GetLevel() => Zdo()?.GetInt(ZDOVars.s_level, 1) ?? 1;

    public void SetLevel(int level) => Zdo()?.Set(ZDOVars.s_level, Mathf.Max(1, level));

    public float GetHealth() => Zdo()?.GetFloat(ZDOVars.s_health, m_health) ?? m_health;

    public bool IsDead() => GetHealth() <= 0f;

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    /// <summary>The radius of its body's capsule.</summary>
    public float GetRadius()
    {
        CapsuleCollider body = GetComponent<CapsuleCollider>();
        if (!body) return 0.5f;
        Vector3 scale = transform.lossyScale;
        return body.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
    }

    /// <summary>The middle of its body's capsule.</summary>
    public Vector3 GetCenterPoint()
    {
        CapsuleCollider body = GetComponent<CapsuleCollider>();
        return body ? transform.TransformPoint(body.center) : transform.position + Vector3.up * GetRadius();
    }

    /// <summary>Only a player reads messages; a creature ignores them.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool unused = false)
    {
    }
}

/// <summary>A creature with an inventory.</summary>
public class Humanoid : Character
{
    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;

    protected Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_inventoryWidth, m_inventoryHeight);
}

/// <summary>A player. The messages it is shown are kept, newest last, so a run can read them.</summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;

    const int KeptMessages = 100;

    public string m_playerName = "Viking";
    public long m_playerID;
    /// <summary>The messages shown to this player, localized, with " xN" when an amount was given.</summary>
    public List<string> m_messages = new List<string>();

    public string GetPlayerName() => m_playerName;

    public long GetPlayerID() => m_playerID;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool unused = false)
    {
        m_messages.Add(Localization.instance.Localize(msg) + (amount != 0 ? " x" + amount : ""));
        if (m_messages.Count > KeptMessages) m_messages.RemoveAt(0);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }
}
