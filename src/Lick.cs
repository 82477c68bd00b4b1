/*
 * Licks register themselves in a shared static list when they have network data, and Near tells
 * whether any of them lies within the configured reach of a point. Two Harmony postfixes on
 * Tameable use this. One turns a hungry result into fed while lick time remains; the other appends
 * that remaining time to the animal's hover text.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvlaLio
{
	/// <summary>
	/// A lick that lengthens how long tamed animals within its reach stay fed.
	/// </summary>
	public class Lick : MonoBehaviour, Hoverable
	{
		public const float Size = 1f;
		/// <summary>
		/// Every lick shares this list: Awake adds only instances that have a ZDO and OnDestroy
		/// removes them, while Near also skips entries Unity has destroyed.
		/// </summary>
		static readonly List<Lick> all = new List<Lick>();
		ZNetView view;

		void Awake()
		{
			view = GetComponent<ZNetView>();
			if (view && view.GetZDO() != null)
				all.Add(this);
		}

		void OnDestroy()
		{
			all.Remove(this);
		}

		internal static bool Near(Vector3 position)
		{
			float reach = Plugin.LickReach.Value;
			// Squared distances avoid a square root: a reach of 10 is compared against 100.
			float range = reach * reach;
			for (int i = 0; i < all.Count; i++)
			{
				if (all[i] && (all[i].transform.position - position).sqrMagnitude <= range)
					return true;
			}
			return false;
		}

		public float GetHoverOffset() => 0f;

		public string GetHoverName() => Localization.instance.Localize("$piece_potato_lick");

		public string GetHoverText()
		{
			float reach = Plugin.LickReach.Value;
			int nearby = 0;
			// Every tamed character in reach is counted, whatever its hunger.
			foreach (var animal in Character.GetAllCharacters())
				if (animal && animal.IsTamed() && (animal.transform.position - transform.position).sqrMagnitude <= reach * reach)
					nearby++;
			float extra = Plugin.LickFedTime.Value;
			string text = $"$piece_potato_lick\nTamed animals within {reach:0} m stay fed {extra:0.#}x as long\n{nearby} tamed nearby";
			return Localization.instance.Localize(text);
		}

		/// <summary>
		/// A tamed animal near a lick reads as fed for its fed duration times the
		/// multiplier, counted from its last feeding.
		/// </summary>
		[HarmonyPatch(typeof(Tameable), "IsHungry")]
		static class StayFed
		{
			static void Postfix(Tameable __instance, ref bool __result)
			{
				// Already fed for another reason: keep it.
				if (!__result)
					return;
				if (FedLeft(__instance) > 0)
					__result = false;
			}

			// Seconds of being fed left for this animal by the lick, or -1.
			internal static double FedLeft(Tameable tame)
			{
				// A multiplier of 1 or less adds no time, so the lick is treated as absent.
				if (all.Count == 0 || Plugin.LickFedTime.Value <= 1f)
					return -1;
				var body = Body(tame);
				if (!body || !body.IsTamed() || !Near(body.transform.position))
					return -1;
				var nview = View(tame);
				var zdo = nview == null ? null : nview.GetZDO();
				if (zdo == null || !ZNet.instance)
					return -1;
				// The last feeding is stored as DateTime ticks; 0 means never fed, and a lick
				// cannot extend that.
				long fed = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
				if (fed <= 0)
					return -1;
				double elapsed = (ZNet.instance.GetTime() - new System.DateTime(fed)).TotalSeconds;
				// The lick stretches the animal's own fed duration from that same feeding: with
				// m_fedDuration 600 and a multiplier of 2, an animal fed 700 s ago has 1200 - 700
				// = 500 s left.
				double left = tame.m_fedDuration * Plugin.LickFedTime.Value - elapsed;
				if (left <= 0)
					return -1;
				return left;
			}

			/// <summary>
			/// Field references reach Tameable's private network view and character without
			/// reflection on each call.
			/// </summary>
			static readonly AccessTools.FieldRef<Tameable, ZNetView> View = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
			static readonly AccessTools.FieldRef<Tameable, Character> Body = AccessTools.FieldRefAccess<Tameable, Character>("m_character");
		}

		/// <summary>
		/// The time left is shown beneath the animal's usual hover text.
		/// </summary>
		[HarmonyPatch(typeof(Tameable), "GetHoverText")]
		static class FedHover
		{
			static void Postfix(Tameable __instance, ref string __result)
			{
				if (string.IsNullOrEmpty(__result))
					return;
				double left = StayFed.FedLeft(__instance);
				if (left <= 0)
					return;
				var span = System.TimeSpan.FromSeconds(left);
				// 5400 s shows as "1:30:00" and 500 s as "8:20".
				string time = span.TotalHours >= 1
					? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
					: $"{span.Minutes}:{span.Seconds:00}";
				__result += Localization.instance.Localize("\nFed for " + time + " more ($piece_potato_lick)");
			}
		}
	}
}
