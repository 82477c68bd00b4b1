using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EvlaLio;

// Troughs feed hungry tamed animals: when no food lies on the ground, the nearest trough within reach that holds something the animal eats hands it a bite to walk to and eat.
internal static class Feeding
{
    // Set on the bite we made, so it stays where it lands
    private const string BaitKey = "PotatoTrough.Bait";

    // Everything in the world that an animal might eat: the "food" fields of the creatures
    private static HashSet<string> animalFood;
    private static ZNetScene foodFrom;
    private static bool warned;

    internal static bool IsAnimalFood(ItemDrop.ItemData item)
    {
        ZNetScene scene = ZNetScene.instance;
        if (!scene)
        {
            return false;
        }
        if (animalFood == null || foodFrom != scene)
        {
            foodFrom = scene;
            animalFood = new HashSet<string>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                MonsterAI animal = prefab ? prefab.GetComponent<MonsterAI>() : null;
                if (!animal || animal.m_consumeItems == null)
                {
                    continue;
                }
                // Only tameable creatures - the ones that fill the pen
                if (!prefab.GetComponent<Tameable>() && !prefab.GetComponent<Procreation>())
                {
                    continue;
                }
                foreach (ItemDrop food in animal.m_consumeItems)
                {
                    if (food && food.m_itemData?.m_shared != null)
                    {
                        animalFood.Add(food.m_itemData.m_shared.m_name);
                    }
                }
            }
        }
        return item?.m_shared != null && animalFood.Contains(item.m_shared.m_name);
    }

    // Would the animal eat this item: MonsterAI's own rule, the same one it would use on the ground or at a bowl
    private static readonly Func<MonsterAI, ItemDrop.ItemData, bool> CanConsume = AccessTools.MethodDelegate<Func<MonsterAI, ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(MonsterAI), "CanConsume"));
    private static readonly AccessTools.FieldRef<MonsterAI, float> SearchTimer = AccessTools.FieldRefAccess<MonsterAI, float>("m_consumeSearchTimer");

    internal static bool CanEat(MonsterAI animal, string prefab)
    {
        GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop food = item ? item.GetComponent<ItemDrop>() : null;
        return food && CanConsume(animal, food.m_itemData);
    }

    // Dropped for the animal to walk over and eat, this should stay where it lands: no pickup
    internal static void MarkBait(ItemDrop bite)
    {
        if (!bite)
        {
            return;
        }
        bite.m_autoPickup = false;
        ZNetView view = bite.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            view.GetZDO().Set(BaitKey, true);
        }
    }

    internal static bool IsBait(ItemDrop drop)
    {
        ZNetView view = drop.GetComponent<ZNetView>();
        return view && view.GetZDO() != null && view.GetZDO().GetBool(BaitKey);
    }

    // Diagnostics switch, off in releases
    internal const bool Diagnostics =
#if TROUGH_DIAGNOSTICS
        true;
#else
        false;
#endif

    // Could this animal walk a route that gets it next to the bowl: a straight line is simply measured, any other route has to pass the pathfinding the animal uses itself
    private static readonly List<Vector3> route = new List<Vector3>();

    private static bool Reachable(MonsterAI animal, Trough trough)
    {
        Vector3 from = animal.transform.position;
        Vector3 to = trough.transform.position;
        float straight = animal.m_consumeRange + 2.42f;
        if (Utils.DistanceXZ(from, to) <= straight)
        {
            return true;
        }
        Pathfinding finder = Pathfinding.instance;
        if (!finder)
        {
            return true;
        }
        // The animal's own pathfinding: if it can't get within reach of the bowl, the bowl is unreachable
        if (!finder.GetPath(from, to, route, animal.m_pathAgentType, false, false, false) || route.Count == 0)
        {
            return false;
        }
        return Utils.DistanceXZ(route[route.Count - 1], to) <= straight;
    }

    internal static void Note(MonsterAI animal, string text) {}

    private static readonly Dictionary<int, float> lastNote = new Dictionary<int, float>();

    private static Trough Nearest(MonsterAI animal, out float distance)
    {
        distance = float.MaxValue;
        Trough found = null;
        foreach (Trough trough in Trough.All)
        {
            if (!trough)
            {
                continue;
            }
            float d = Vector3.Distance(animal.transform.position, trough.transform.position);
            if (d < distance)
            {
                distance = d;
                found = trough;
            }
        }
        return found;
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
    private static class Watch
    {
        private static void Prefix(MonsterAI __instance)
        {
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
    private static class FromTrough
    {
        private static void Postfix(MonsterAI __instance, float maxRange, ref ItemDrop __result)
        {
            if (Trough.All.Count == 0 || CanConsume == null)
            {
                return;
            }
            // A trough may be farther away than the animal's own search reaches
            maxRange = Mathf.Max(maxRange, Plugin.TroughReach.Value);
            // Food lying on the ground comes first
            if (__result)
            {
                Note(__instance, "found food on the ground: " + __result.name.Replace("(Clone)", ""));
                return;
            }
            try
            {
                Vector3 at = __instance.transform.position;
                // Nearest troughs first, so one with nothing it eats doesn't hide a bowl it does
                foreach (Trough trough in Trough.All.Where(trough => trough).OrderBy(trough => Vector3.Distance(at, trough.transform.position)))
                {
                    float distance = Vector3.Distance(at, trough.transform.position);
                    if (distance > maxRange)
                    {
                        Note(__instance, $"hungry, but the nearest trough is {distance:0.0} m away (reach {maxRange:0} m)");
                        return;
                    }
                    string wanted = trough.FoodFor(__instance);
                    if (wanted == null)
                    {
                        Note(__instance, $"hungry, trough {distance:0.0} m away has nothing it eats (it eats: {string.Join(", ", __instance.m_consumeItems.Where(item => item).Select(item => item.name).ToArray())})");
                        continue;
                    }
                    if (!Reachable(__instance, trough))
                    {
                        Note(__instance, $"hungry, trough {distance:0.0} m away has {wanted}, but its route doesn't get close enough");
                        continue;
                    }
                    ItemDrop got = trough.Dispense(wanted);
                    Note(__instance, got ? $"hungry, took {wanted} from the trough {distance:0.0} m away and is walking to it" : $"hungry, asked the trough {distance:0.0} m away for {wanted} (waiting for a bite, or the bowl is busy)");
                    if (got)
                    {
                        // The animal's own rule: look at the food and walk to it, then eat it off the ground
                        __result = got;
                    }
                    else
                    {
                        // The animal re-searches within half a second; let the trough be asked again in a few seconds instead
                        SearchTimer(__instance) = Mathf.Max(SearchTimer(__instance), __instance.m_consumeSearchInterval - 2f);
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                if (!warned)
                {
                    warned = true;
                    Plugin.Log.LogWarning("Trough feeding failed; animals eat off the ground as usual: " + e);
                }
            }
        }
    }

    // A bite loaded back into the world keeps its mark and must not be scooped back up
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    private static class BaitStaysPut
    {
        private static void Postfix(ItemDrop __instance)
        {
            if (IsBait(__instance))
            {
                __instance.m_autoPickup = false;
            }
        }
    }
}
