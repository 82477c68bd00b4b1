/*
 * Formats floats, vectors and matrices as invariant-culture text with up to five decimals, and
 * bakes a skinned mesh into world-space vertex positions.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace EvlaLio
{
	/// <summary>
	/// Helpers for capturing neck and surface data of the animals the game spawns.
	/// </summary>
	internal static class NeckData
	{
		internal const bool Capture = false;

		static string F(float v)
		{
			// Trailing zeros are dropped: 1.5 gives "1.5" and 0.123456 gives "0.12346", with a dot
			// as the separator in every locale.
			return v.ToString("0.#####", CultureInfo.InvariantCulture);
		}

		static string V(Vector3 v)
		{
			return F(v.x) + " " + F(v.y) + " " + F(v.z);
		}

		static string M(Matrix4x4 m)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < 16; i++)
				sb.Append(i == 0 ? "" : " ").Append(F(m[i]));
			return sb.ToString();
		}

		// Bakes the skinned mesh and carries its vertices into world space with
		// the renderer's full transform. Returns null when the mesh does not bake.
		internal static Vector3[] Surface(SkinnedMeshRenderer skin, Mesh baked, out string how, out float score)
		{
			how = "scaled bake, full transform";
			score = 0f;
			try
			{
				// The true argument bakes with the renderer's scale, so the vertices come out without it
				// and the full transform below applies it once; any exception returns null,
				// and how and score keep their starting values.
				skin.BakeMesh(baked, true);
			}
			catch
			{
				return null;
			}
			var local = skin.transform.localToWorldMatrix;
			var src = baked.vertices;
			var world = new Vector3[src.Length];
			for (int i = 0; i < src.Length; i++)
				world[i] = local.MultiplyPoint3x4(src[i]);
			return world;
		}

		static readonly HashSet<string> saved = new HashSet<string>();

		// Once per kind of animal while capturing: its head and neck poses and its baked surface,
		// written as text beside the assets.
		internal static void Save(Character animal, Transform head, Transform neck)
		{
			if (!Capture || !animal || !neck)
				return;
			string prefab = Utils.GetPrefabName(animal.gameObject);
			if (!saved.Add(prefab))
				return;
			var sb = new StringBuilder();
			sb.Append("head ").Append(head ? M(head.localToWorldMatrix) : "none").Append('\n');
			sb.Append("neck ").Append(M(neck.localToWorldMatrix)).Append('\n');
			foreach (var skin in animal.GetComponentsInChildren<SkinnedMeshRenderer>())
			{
				var points = Surface(skin, new Mesh(), out string how, out float score);
				if (points == null)
					continue;
				sb.Append("surface ").Append(skin.name).Append(" (").Append(how).Append(", ").Append(F(score)).Append(")\n");
				foreach (var point in points)
					sb.Append(V(point)).Append('\n');
			}
			System.IO.File.WriteAllText(System.IO.Path.Combine(Assets.Dir, "neck_" + prefab + ".txt"), sb.ToString());
		}
	}
}
