using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using System;

namespace EvlaLio;

// A lick: tamed animals within its reach stay fed longer, and its hover tells you how many are nearby.
public class Lick : MonoBehaviour, Hoverable
{
    public const float Size = 1f;

    // Every Lick in the world: a short list, kept as pieces are built and destroyed
    private static readonly List<Lick> all = new List<Lick>();
    private ZNetView view;

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            all.Add(this);
        }
    }

    private void OnDestroy()
    {
        all.Remove(this);
    }

    // Is there a Lick within reach of this position
    internal static bool Near(Vector3 position)
    {
        float reach = Plugin.LickReach.Value;
        float reach2 = reach * reach;
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i] && (all[i].transform.position - position).sqrMagnitude <= reach2)
            {
                return true;
            }
        }
        return false;
    }

    public float GetHoverOffset()
    {
        return 0;
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize("$piece_potato_lick");
    }

    public string GetHoverText()
    {
        float reach = Plugin.LickReach.Value;
        int tamed = 0;
        foreach (Character creature in Character.GetAllCharacters())
        {
            if (creature && creature.IsTamed() && (creature.transform.position - transform.position).sqrMagnitude <= reach * reach)
            {
                tamed++;
            }
        }
        float factor = Plugin.LickFedTime.Value;
        string text = $"{"$piece_potato_lick"}\nTamed animals within {reach:0} m stay fed {factor:0.#}x as long\n{tamed} tamed nearby";
        return Localization.instance.Localize(text);
    }

    // A tamed animal near a lick isn't hungry until its fed time, stretched by the lick's factor, has run out
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.IsHungry))]
    private static class StayFed
    {
        private static void Postfix(Tameable __instance, ref bool __result)
        {
            if (!__result)
            {
                return;
            }
            if (FedLeft(__instance) > 0)
            {
                __result = false;
            }
        }

        // How much of this animal's feed the lick holds back, in seconds; negative when it doesn't apply
        internal static double FedLeft(Tameable tame)
        {
            if (all.Count == 0 || Plugin.LickFedTime.Value <= 1f)
            {
                return -1;
            }
            Character character = Body(tame);
            if (!character || !character.IsTamed() || !Near(character.transform.position))
            {
                return -1;
            }
            ZDO zdo = View(tame)?.GetZDO();
            if (zdo == null || !ZNet.instance)
            {
                return -1;
            }
            long last = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0);
            if (last <= 0)
            {
                return -1;
            }
            double left = (ZNet.instance.GetTime() - new DateTime(last)).TotalSeconds;
            double bonus = tame.m_fedDuration * Plugin.LickFedTime.Value - left;
            return bonus > 0d ? bonus : -1;
        }

        private static readonly AccessTools.FieldRef<Tameable, ZNetView> View = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Tameable, Character> Body = AccessTools.FieldRefAccess<Tameable, Character>("m_character");
    }

    // The animal's hover says how much longer the lick keeps it fed
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    private static class FedHover
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result))
            {
                return;
            }
            double bonus = StayFed.FedLeft(__instance);
            if (bonus <= 0)
            {
                return;
            }
            TimeSpan left = TimeSpan.FromSeconds(bonus);
            string time = left.TotalHours >= 1 ? $"{(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00}" : $"{left.Minutes}:{left.Seconds:00}";
            __result += Localization.instance.Localize($"\nFed for {time} more ({"$piece_potato_lick"})");
        }
    }
}
