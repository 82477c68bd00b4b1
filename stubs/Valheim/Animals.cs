// Stand-in for the game's animal keeping (Tameable, Procreation, EggGrow, Growup): taming, hunger, breeding and growing by the world clock.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A creature that can be tamed. Hungry when its last feeding (s_tameLastFeeding, in ticks) is over m_fedDuration
/// seconds ago; a wild one that is fed tames over m_tamingTime seconds. Commanding a tame one toggles following.
/// </summary>
public class Tameable : MonoBehaviour, Hoverable
{
    public float m_fedDuration = 600f;
    public float m_tamingTime = 1800f;

    private ZNetView m_nview;
    private Character m_character;
    private MonsterAI m_monsterAI;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<ZDOID, bool>("Command", RPC_Command);
    }

    private void Update()
    {
        // A wild one that is fed grows tame.
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_character || m_character.IsTamed() || IsHungry()) return;
        ZDO zdo = m_nview.GetZDO();
        float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) - Time.deltaTime;
        zdo.Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, left));
        if (left <= 0f) m_character.SetTamed(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsHungry()
    {
        ZDO zdo = m_nview ? m_nview.GetZDO() : null;
        if (zdo == null || !ZNet.instance) return false;
        long fed = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return (ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds > m_fedDuration;
    }

    /// <summary>Called by its AI when it has eaten.</summary>
    internal void OnConsumedItem(ItemDrop item)
    {
        ZDO zdo = m_nview ? m_nview.GetZDO() : null;
        if (zdo == null || !ZNet.instance) return;
        zdo.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    }

    public string GetHoverName() => m_character ? m_character.GetHoverName() : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!m_character || !m_nview || !m_nview.IsValid()) return "";
        string text = m_character.GetHoverName();
        if (m_character.IsTamed())
        {
            text += " ( $hud_tame, " + (IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy") + " )";
            bool following = m_monsterAI && m_monsterAI.GetFollowTarget();
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (following ? "$hud_stay" : "$hud_follow");
        }
        else
        {
            float left = m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);
            int tameness = Mathf.FloorToInt((1f - Mathf.Clamp01(left / Mathf.Max(1f, m_tamingTime))) * 100f);
            text += " ( $hud_wild, " + (IsHungry() ? "$hud_tamehungry" : "$hud_tameness " + tameness + "%") + " )";
        }
        return Localization.instance.Localize(text);
    }

    public void Command(Humanoid user, bool message = true)
    {
        if (user && m_nview && m_nview.IsValid()) m_nview.InvokeRPC("Command", user.GetZDOID(), message);
    }

    /// <summary>On the owner: a follower stays (patrolling where it stands), anything else follows the commanding player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        GameObject commander = ZNetScene.instance ? ZNetScene.instance.FindInstance(characterID) : null;
        Player player = commander ? commander.GetComponent<Player>() : null;
        if (!player || !m_monsterAI || !m_nview.IsOwner() || !m_character.IsTamed()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_monsterAI.GetFollowTarget())
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            zdo.Set(ZDOVars.s_follow, "");
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(player.gameObject);
            zdo.Set(ZDOVars.s_follow, player.GetPlayerName());
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
        }
    }
}

/// <summary>
/// Breeding, on the owner every m_updateInterval seconds: a tame, fed one with a partner of its kind within
/// m_partnerCheckRange, and fewer than m_maxCreatures of its kind and young within m_totalCheckRange, gains a love
/// point; at m_requiredLovePoints it is pregnant, and m_pregnancyDuration seconds later m_offspring is born.
/// </summary>
public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public int m_requiredLovePoints = 4;
    public float m_pregnancyDuration = 60f;
    public GameObject m_offspring;

    private ZNetView m_nview;
    private Character m_character;
    private Tameable m_tameable;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_character || !m_character.IsTamed() || !m_offspring || !ZNet.instance) return;
        ZDO zdo = m_nview.GetZDO();
        long pregnant = zdo.GetLong(ZDOVars.s_pregnant, 0L);
        if (pregnant != 0L)
        {
            if ((ZNet.instance.GetTime() - new DateTime(pregnant)).TotalSeconds < m_pregnancyDuration) return;
            zdo.Set(ZDOVars.s_pregnant, 0L);
            GiveBirth();
            return;
        }
        if (m_tameable && m_tameable.IsHungry()) return;

        string kind = Utils.GetPrefabName(gameObject), young = m_offspring.name;
        int around = 0;
        bool partner = false;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!other || other.IsDead()) continue;
            string name = Utils.GetPrefabName(other.gameObject);
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance <= m_totalCheckRange && (name == kind || name == young)) around++;
            if (other != m_character && name == kind && distance <= m_partnerCheckRange) partner = true;
        }
        if (!partner || around >= m_maxCreatures) return;
        int love = zdo.GetInt(ZDOVars.s_lovePoints, 0) + 1;
        if (love >= m_requiredLovePoints)
        {
            love = 0;
            zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
        }
        zdo.Set(ZDOVars.s_lovePoints, love);
    }

    // A young creature (tame, of its parent's level) or an item (an egg of its parent's level) beside it.
    void GiveBirth()
    {
        Vector3 at = transform.position - transform.forward * (m_character.GetRadius() + 0.3f) + Vector3.up * 0.1f;
        GameObject born = Instantiate(m_offspring, at, transform.rotation);
        Character child = born.GetComponent<Character>();
        if (child)
        {
            child.SetTamed(true);
            child.SetLevel(m_character.GetLevel());
            return;
        }
        ItemDrop item = born.GetComponent<ItemDrop>();
        if (!item) return;
        item.m_itemData.m_quality = m_character.GetLevel();
        ItemDrop.OnCreateNew(item);
    }
}

/// <summary>
/// An egg lying in the warmth of a Heat area grows: s_growStart (world seconds) is set when it starts warming and
/// cleared when it cools; m_growTime seconds after, one of the stack hatches into m_grownPrefab.
/// </summary>
public class EggGrow : MonoBehaviour
{
    public float m_growTime = 1800f;
    public GameObject m_grownPrefab;
    public bool m_tamed = true;
    public float m_updateInterval = 5f;
    public EffectList m_hatchEffect = new EffectList();

    private ZNetView m_nview;
    private ItemDrop m_item;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_grownPrefab || !ZNet.instance) return;
        ZDO zdo = m_nview.GetZDO();
        float start = zdo.GetFloat(ZDOVars.s_growStart, 0f);
        float now = (float)ZNet.instance.GetTimeSeconds();
        if (!EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 0.5f))
        {
            if (start > 0f) zdo.Set(ZDOVars.s_growStart, 0f);
            return;
        }
        if (start <= 0f)
        {
            zdo.Set(ZDOVars.s_growStart, now);
            return;
        }
        if (now - start < m_growTime) return;

        Character chick = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        m_hatchEffect.Create(transform.position, transform.rotation);
        if (chick)
        {
            chick.SetTamed(m_tamed);
            chick.SetLevel(m_item ? m_item.m_itemData.m_quality : 1);
        }
        if (m_item && m_item.m_itemData.m_stack > 1)
        {
            m_item.SetStack(m_item.m_itemData.m_stack - 1);
            zdo.Set(ZDOVars.s_growStart, now);
        }
        else m_nview.Destroy();
    }
}

/// <summary>A young creature that becomes m_grownPrefab (keeping tameness and level) m_growTime seconds after it was born (s_spawnTime).</summary>
public class Growup : MonoBehaviour
{
    public float m_growTime = 1800f;
    public GameObject m_grownPrefab;

    private ZNetView m_nview;
    private Character m_character;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        ZDO zdo = m_nview ? m_nview.GetZDO() : null;
        if (zdo != null && ZNet.instance && zdo.GetLong(ZDOVars.s_spawnTime, 0L) == 0L) zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < 1f) return;
        m_timer = 0f;
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_grownPrefab || !ZNet.instance) return;
        ZDO zdo = m_nview.GetZDO();
        long born = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
        if (born == 0L)
        {
            zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
            return;
        }
        if ((ZNet.instance.GetTime() - new DateTime(born)).TotalSeconds < m_growTime) return;
        Character adult = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (adult && m_character)
        {
            adult.SetTamed(m_character.IsTamed());
            adult.SetLevel(m_character.GetLevel());
        }
        m_nview.Destroy();
    }
}
