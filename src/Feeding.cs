/*
 * Lets hungry tamed or breeding animals eat from troughs when the game's own search finds nothing
 * on the ground. The postfix on FindClosestConsumableItem runs after that search. If it came back
 * empty, the postfix walks the live troughs nearest first within reach. It asks each trough for
 * food the animal eats, checks the walking route, then hands the dispensed item back as the game's
 * result. Dispensed items are flagged in their ZDO, so the ItemDrop.Awake postfix can restore
 * their no-pickup, quiet state whenever they load again. A cached set of food names, one shared
 * route buffer and a warn-once flag are the static state every animal shares.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EvlaLio;

/// <summary>
/// Troughs feed the animals. Animals still eat off the ground as usual. This adds one behaviour: if an animal
/// looks for food and finds none on the ground, it asks the troughs in reach for food. If a trough has some and
/// the animal can walk there, it walks to the trough and eats from it.
/// </summary>
internal static class Feeding
{
  /// <summary>
  /// The handle on the baits the trough puts out. A marked item is not picked up automatically, and its
  /// effects stay off.
  /// </summary>
  private const string BaitKey = "PotatoTrough.Bait";

  /// <summary>
  /// Bound once to the game's private eligibility test; the trough postfix does nothing when this
  /// is null.
  /// </summary>
  private static readonly System.Func<MonsterAI, ItemDrop.ItemData, bool> CanConsume = AccessTools.MethodDelegate<System.Func<MonsterAI, ItemDrop.ItemData, bool>>(
      AccessTools.Method(typeof(MonsterAI), "CanConsume"));

  /// <summary>
  /// Gives write access to the private search timer, so a failed trough request can bring the next
  /// search forward.
  /// </summary>
  private static readonly AccessTools.FieldRef<MonsterAI, float> SearchTimer = AccessTools.FieldRefAccess<MonsterAI, float>("m_consumeSearchTimer");

  /// <summary>
  /// The cached set of food names, valid only for the ZNetScene instance held in foodFrom; a
  /// different instance triggers a rebuild.
  /// </summary>
  private static HashSet<string> animalFood;
  private static ZNetScene foodFrom;
  /// <summary>
  /// Static, so the failure warning is logged at most once per session, and later exceptions are
  /// swallowed silently.
  /// </summary>
  private static bool warned;

  /// <summary>
  /// One list refilled by every GetPath call in Reachable; its contents only mean anything right
  /// after that call.
  /// </summary>
  private static readonly List<Vector3> route = [];

  private static readonly Dictionary<int, float> lastNote = [];

  /// <summary>One line of feed reasoning for an animal.</summary>
  internal static void Note(MonsterAI animal, string text)
  {
    if (!Diagnostics || !animal)
    {
      return;
    }

    // At most one line per animal every five seconds.
    int id = animal.GetInstanceID();
    if (lastNote.TryGetValue(id, out float last) && Time.time - last < 5f)
    {
      return;
    }

    lastNote[id] = Time.time;
    Plugin.Log.LogInfo("Feeding, " + animal.name.Replace("(Clone)", "") + ": " + text);
  }

  internal const bool Diagnostics = false;

  /// <summary>Is this what things eat around here? Asked of the prefabs themselves, the way the game asks.</summary>
  internal static bool IsAnimalFood(ItemDrop.ItemData item)
  {
    ZNetScene prefabs = ZNetScene.instance;
    if (!prefabs)
    {
      return false;
    }

    if (animalFood == null || foodFrom != prefabs)
    {
      foodFrom = prefabs;
      animalFood = [];

      // Scans every registered prefab, so the cost falls only on the first call for a given scene
      // instance.
      foreach (GameObject prefab in prefabs.m_prefabs)
      {
        MonsterAI animal = prefab ? prefab.GetComponent<MonsterAI>() : null;
        if (!animal || animal.m_consumeItems == null)
        {
          continue;
        }

        // Only animals that can be tamed or that breed count.
        if (!prefab.GetComponent<Tameable>() && !prefab.GetComponent<Procreation>())
        {
          continue;
        }

        foreach (ItemDrop eats in animal.m_consumeItems)
        {
          if (eats && eats.m_itemData?.m_shared != null)
          {
            animalFood.Add(eats.m_itemData.m_shared.m_name);
          }
        }
      }
    }

    // Matches on the shared item name, so any item sharing that name counts as food; a null item
    // or null shared data gives false.
    return item?.m_shared != null && animalFood.Contains(item.m_shared.m_name);
  }

  /// <summary>The game's own eligibility test: can this animal eat these.</summary>
  internal static bool CanEat(MonsterAI animal, string prefab)
  {
    // A name with no item prefab, or a prefab without an ItemDrop, gives false before the game's
    // test runs.
    GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
    ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
    return drop && CanConsume(animal, drop.m_itemData);
  }

  /// <summary>
  /// Marks a dispensed bait so that it is not picked up automatically, stays quiet and is recognised as a bait
  /// when it is loaded again.
  /// </summary>
  internal static void MarkBait(ItemDrop bite)
  {
    if (!bite)
    {
      return;
    }

    // Clearing autoPickup on the live object only lasts for this instance; the ZDO flag below
    // carries the state to later loads.
    bite.m_autoPickup = false;
    Quiet(bite);

    ZNetView nview = bite.GetComponent<ZNetView>();
    if (nview && nview.GetZDO() != null)
    {
      // The bool is stored in the item's ZDO, which IsBait reads back; with no ZNetView or ZDO the
      // item stays unflagged.
      nview.GetZDO().Set(BaitKey, true);
    }
  }

  /// <summary>
  /// Switches off the dropped item's sparkle effect and any particle system on the item itself.
  /// </summary>
  private static void Quiet(ItemDrop bite)
  {
    // The sparkle child is looked up by name and only deactivated when it is currently active.
    Transform sparkles = bite.transform.Find("fx_ItemSparkles");
    if (sparkles && sparkles.gameObject.activeSelf)
    {
      sparkles.gameObject.SetActive(false);
    }

    if (bite.TryGetComponent(out ParticleSystem particles))
    {
      // Stops the system and its children and clears particles already emitted; the renderer is
      // also disabled so nothing is left drawn.
      particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      if (bite.TryGetComponent(out ParticleSystemRenderer renderer))
      {
        renderer.enabled = false;
      }
    }
  }

  /// <summary>Whether a dropped item is something a trough already made, as opposed to picked up off the ground.</summary>
  internal static bool IsBait(ItemDrop drop)
  {
    ZNetView nview = drop.GetComponent<ZNetView>();
    // Items without a ZNetView or ZDO are never baits.
    return nview && nview.GetZDO() != null && nview.GetZDO().GetBool(BaitKey);
  }

  /// <summary>
  /// Whether the animal's own route gets it to the trough. Straight-line distance is the wrong test: a trough
  /// on the other side of a fence may be close across it but far to walk to. The path the animal would take
  /// is the honest answer.
  /// </summary>
  private static bool Reachable(MonsterAI animal, Trough trough)
  {
    Vector3 from = animal.transform.position, to = trough.transform.position;
    // The trough counts as reached within the consume range plus a fixed margin; with a consume
    // range of 1 that is 3.42 m.
    float arrives = animal.m_consumeRange + 2.42f;
    if (Utils.DistanceXZ(from, to) <= arrives)
    {
      return true;
    }

    Pathfinding pathfind = Pathfinding.instance;
    if (!pathfind)
    {
      // Without a pathfinding instance the walk cannot be tested, so the trough is accepted.
      return true;
    }

    // A route counts only if it exists and ends within the arrival distance. A path that stops 5 m
    // short on the near side of a fence fails, even if the trough is 2 m away through it.
    return pathfind.GetPath(from, to, route, animal.m_pathAgentType, false, false, false)
        && route.Count > 0 && Utils.DistanceXZ(route[route.Count - 1], to) <= arrives;
  }

  /// <summary>The nearest live trough and its distance.</summary>
  private static Trough Nearest(MonsterAI animal, out float distance)
  {
    distance = float.MaxValue;
    Trough nearest = null;
    foreach (Trough trough in Trough.All)
    {
      if (!trough)
      {
        continue;
      }

      float toIt = Vector3.Distance(animal.transform.position, trough.transform.position);
      if (toIt < distance)
      {
        distance = toIt;
        nearest = trough;
      }
    }

    return nearest;
  }

  [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
  private static class Watch
  {
    private static void Prefix(MonsterAI __instance)
    {
    }
  }

  /// <summary>
  /// When an animal finds nothing on the ground to eat, it asks the troughs in reach, nearest first, for
  /// something it eats. The animal then goes through the normal consume routine with the dispensed item.
  /// </summary>
  [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
  private static class FromTrough
  {
    private static void Postfix(MonsterAI __instance, float maxRange, ref ItemDrop __result)
    {
      // With no troughs or no eligibility test, the game's own result stands unchanged.
      if (Trough.All.Count == 0 || CanConsume == null)
      {
        return;
      }

      // A trough should not be worth less than food lying on the ground.
      maxRange = Mathf.Max(maxRange, Plugin.TroughReach.Value);

      // Ground food always wins; troughs are only consulted when the game found nothing.
      if (__result)
      {
        Note(__instance, "found food on the ground: " + __result.name.Replace("(Clone)", ""));
        return;
      }

      try
      {
        Vector3 at = __instance.transform.position;
        // Destroyed troughs are filtered out first. Sorting by straight-line distance lets the
        // loop stop at the first trough beyond maxRange.
        foreach (Trough trough in Trough.All.Where(trough => trough).OrderBy(trough => Vector3.Distance(at, trough.transform.position)))
        {
          float distance = Vector3.Distance(at, trough.transform.position);
          if (distance > maxRange)
          {
            // Sorted by distance, so no trough further on is in reach either.
            Note(__instance, $"hungry, but the nearest trough is {distance:0.0} m away (reach {maxRange:0} m)");
            break;
          }

          // What it asks for right now.
          string wants = trough.FoodFor(__instance);
          // A null answer means this trough holds nothing the animal eats right now, so the next
          // nearest is tried.
          if (wants == null)
          {
            Note(__instance, $"hungry, trough {distance:0.0} m away has nothing it eats (it eats: {string.Join(", ", __instance.m_consumeItems.Where(item => item).Select(item => item.name).ToArray())})");
            continue;
          }

          // The walk is the real test; a trough it cannot get to is skipped for the next one.
          if (!Reachable(__instance, trough))
          {
            Note(__instance, $"hungry, trough {distance:0.0} m away has {wants}, but its route doesn't get close enough");
            continue;
          }

          ItemDrop bite = trough.Dispense(wants);
          Note(__instance, bite
              ? $"hungry, took {wants} from the trough {distance:0.0} m away and is walking to it"
              : $"hungry, asked the trough {distance:0.0} m away for {wants} (waiting for a bite, or the bowl is busy)");
          if (bite)
          {
            // Handing back the bait makes the game's normal consume routine walk the animal to it
            // and eat it.
            __result = bite;
          }
          else
          {
            // Nothing came out yet: let the animal search again in about two seconds.
            SearchTimer(__instance) = Mathf.Max(SearchTimer(__instance), __instance.m_consumeSearchInterval - 2f);
          }
          // Only the first trough that offers food and is reachable is asked, whether or not a
          // bite came out.
          break;
        }
      }
      catch (System.Exception exception)
      {
        // Trough feeding must never stop an animal from feeding off the ground.
        if (warned)
        {
          return;
        }

        warned = true;
        Plugin.Log.LogWarning("Trough feeding failed; animals eat off the ground as usual: " + exception);
      }
    }
  }

  /// <summary>
  /// A bait loaded again keeps its behaviour: it is not picked up automatically and stays quiet.
  /// </summary>
  [HarmonyPatch(typeof(ItemDrop), "Awake")]
  private static class BaitStaysPut
  {
    private static void Postfix(ItemDrop __instance)
    {
      // Runs for every ItemDrop that wakes, and leaves anything that is not a bait untouched.
      if (!IsBait(__instance))
      {
        return;
      }

      __instance.m_autoPickup = false;
      Quiet(__instance);
    }
  }
}
