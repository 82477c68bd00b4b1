using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace EvlaLio;

// Development tool, off in releases: snapshots of a tamed animal's shape around its head and neck, for checking the fit out of game.
internal static class NeckData
{
    // The development switch
    internal const bool Capture =
#if NECKDATA_CAPTURE
        true;
#else
        false;
#endif

    // Up to five decimals, invariant culture
    private static string F(float v)
    {
        return v.ToString("0.#####", CultureInfo.InvariantCulture);
    }

    private static string V(Vector3 v)
    {
        return F(v.x) + " " + F(v.y) + " " + F(v.z);
    }

    // A Matrix4x4 as its 16 elements in index order
    private static string M(Matrix4x4 m)
    {
        System.Text.StringBuilder b = new System.Text.StringBuilder();
        for (int i = 0; i < 16; i++)
        {
            b.Append(i == 0 ? "" : " ").Append(F(m[i]));
        }
        return b.ToString();
    }

    private static readonly HashSet<string> saved = new HashSet<string>();

    // The skin as last posed, in world coordinates; null when the skin can't be baked
    internal static Vector3[] Surface(SkinnedMeshRenderer skin, Mesh baked, out string how, out float score)
    {
        how = "scaled bake, full transform";
        score = 0;

        try
        {
            skin.BakeMesh(baked, true);
        }
        catch
        {
            return null;
        }
        Matrix4x4 local = skin.transform.localToWorldMatrix;

        Vector3[] raw = baked.vertices;
        Vector3[] posed = new Vector3[raw.Length];
        for (int i = 0; i < raw.Length; i++)
        {
            posed[i] = local.MultiplyPoint3x4(raw[i]);
        }
        return posed;
    }

    internal static void Save(Character animal, Transform head, Transform neck)
    {
    }
}
