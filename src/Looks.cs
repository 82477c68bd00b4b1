/*
 * At the first ZNetScene.Awake, ahead of other prefixes, records every mesh renderer of every item
 * prefab with its enabled state and shared materials, keyed by renderer. Restore later walks a
 * source prefab and a copy of it in the same order. It puts each recorded look back on the
 * matching part of the copy. The two lists are reused buffers, cleared after each walk so they
 * keep no references.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EvlaLio
{
	internal static class Looks
	{
		/// <summary>
		/// Stops a second scene wake from recording again.
		/// </summary>
		static bool noted;
		static readonly Dictionary<Renderer, Look> Original = new Dictionary<Renderer, Look>();
		static readonly List<Renderer> SourceParts = new List<Renderer>();
		static readonly List<Renderer> CopyParts = new List<Renderer>();

		struct Look
		{
			public bool Enabled;
			public Material[] Materials;
		}

		// Once, as the scene wakes: records the mesh parts of every item prefab
		// as the game made them.
		[HarmonyPatch(typeof(ZNetScene), "Awake")]
		static class NoteItems
		{
			[HarmonyPriority(Priority.First)]
			static void Prefix(ZNetScene __instance)
			{
				if (noted || !__instance || __instance.m_prefabs == null)
					return;
				noted = true;

				int count = 0;
				foreach (var prefab in __instance.m_prefabs)
					if (prefab && prefab.GetComponent<ItemDrop>())
					{
						// This overload clears the list before filling it and includes inactive
						// children.
						prefab.GetComponentsInChildren(true, SourceParts);
						foreach (var part in SourceParts)
							if (IsMesh(part))
							{
								Original[part] = new Look { Enabled = part.enabled, Materials = part.sharedMaterials };
								count++;
							}
					}
				SourceParts.Clear();

				Plugin.Log.LogInfo("Noted the look of " + count + " item model parts, so the" +
					" rack, trough and roost show items as the game made them.");
			}
		}

		// Only meshes.
		static bool IsMesh(Renderer part)
		{
			return part is MeshRenderer || part is SkinnedMeshRenderer;
		}

		internal static void Restore(GameObject source, GameObject copy)
		{
			// Only the renderers of prefabs recorded at that first wake are keys in Original, so a
			// source that is itself a copy restores nothing.
			if (Original.Count == 0 || !source || !copy)
				return;

			source.GetComponentsInChildren(true, SourceParts);
			copy.GetComponentsInChildren(true, CopyParts);
			// Parts are only matched when both walks have the same count.
			if (SourceParts.Count == CopyParts.Count)
				for (int i = 0; i < SourceParts.Count; i++)
				{
					Look look;
					if (!IsMesh(CopyParts[i]) || !Original.TryGetValue(SourceParts[i], out look))
						continue;
					var part = CopyParts[i];
					// Values are assigned only when they differ, so unchanged parts are left
					// alone.
					if (part.enabled != look.Enabled)
						part.enabled = look.Enabled;
					if (!SameMaterials(part.sharedMaterials, look.Materials))
						part.sharedMaterials = look.Materials;
				}
			SourceParts.Clear();
			CopyParts.Clear();
		}

		static bool SameMaterials(Material[] a, Material[] b)
		{
			if (a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}
	}
}
