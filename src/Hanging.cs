/*
 * Works out how an item hangs on a rack. Place builds up to four candidate rotations: the game's
 * slot orientation when gameWay is set, and a longest-axis-vertical orientation from AxisDown,
 * each turned 0 or 90 degrees. Box measures each rotated bounds, and the candidate is shrunk by
 * the tightest ratio of room to extent. A selection rule favours the game's orientation when it is
 * nearly as full, and Better breaks near ties towards the broader way round. The winner is placed
 * with its top at the hook and centred along and across it. SignFor supplies the longSign argument
 * per prefab.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EvlaLio;

/// <summary>
/// Hanging an item on a rack: its orientation is chosen among a few candidates so that it fits the room on the
/// rack as fully as possible, and it is scaled down only where it would not fit otherwise.
/// </summary>
internal static class Hanging
{
  /// <summary>
  /// The game's own orientation for hanging items on a rack.
  /// </summary>
  private static readonly Quaternion SpitSlot = new(-0.5f, 0.5f, 0.5f, 0.5f);

  /// <summary>
  /// The items whose longest axis has to point the other way round. The value is the sign of that axis.
  /// </summary>
  private static readonly Dictionary<string, int> LongSign = new()
  {
    ["Honey"] = 1,
    ["WolfJerky"] = 1,
  };

  /// <summary>The item's axis sign, or -1 by default (what AxisDown reads).</summary>
  internal static int SignFor(string prefab)
  {
    // Prefabs not in the table get -1.
    return LongSign.TryGetValue(prefab, out int sign) ? sign : -1;
  }

  /// <summary>The orientation, the scale and where the part's own pivot has to go for it to hang there.</summary>
  internal struct Fit
  {
    public Quaternion Rotation;
    public float Scale;
    /// <summary>
    /// The pivot position that puts the scaled, rotated box's top at the hook.
    /// </summary>
    public Vector3 Position;
    /// <summary>
    /// Low and High are the corners of the scaled, rotated box, already shifted by Position.
    /// </summary>
    public Vector3 Low;
    public Vector3 High;
    /// <summary>
    /// True when the chosen rotation came from the game's slot orientation.
    /// </summary>
    public bool Game;
  }

  /// <summary>
  /// How an item hangs: each candidate orientation, turned 0 or 90 degrees about the vertical, is scaled to fit
  /// the room along, across and down, and the best fitting one is hung from the hook.
  /// </summary>
  internal static Fit Place(Bounds bounds, Vector3 hook, float roomAlong, float roomAcross, float roomDown, bool gameWay, int longSign)
  {
    Vector3 size = bounds.size;
    // The index of the longest size axis; ties go to x, then y. For a size of (0.2, 0.5, 0.5) this
    // gives 1.
    int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
    List<KeyValuePair<bool, Quaternion>> bases = [];
    if (gameWay)
    {
      bases.Add(new KeyValuePair<bool, Quaternion>(true, SpitSlot));
    }

    // Always added, so there are always at least two candidates.
    bases.Add(new KeyValuePair<bool, Quaternion>(false, AxisDown(axis, longSign)));

    List<(float Scale, bool Game, float Broad, Quaternion Rotation, Vector3 Low, Vector3 High)> candidates = [];
    foreach (KeyValuePair<bool, Quaternion> basis in bases)
    {
      foreach (float around in new[] { 0f, 90f })
      {
        Quaternion rotation = Quaternion.Euler(0f, around, 0f) * basis.Value;
        Box(bounds, rotation, out Vector3 low, out Vector3 high);
        Vector3 extent = high - low;
        // The 0.001 floor avoids dividing by zero for flat items, and the cap of 1 means items are
        // never enlarged. An extent of (0.4, 0.8, 0.1) with room along 0.5, down 0.4 and across
        // 0.3 gives ratios 1.25, 0.5 and 3, so the scale is 0.5.
        float scale = Mathf.Min(1f, Mathf.Min(roomAlong / Mathf.Max(extent.x, 0.001f),
            Mathf.Min(roomDown / Mathf.Max(extent.y, 0.001f), roomAcross / Mathf.Max(extent.z, 0.001f))));
        // Broad is the width along divided by the depth across. Scaling low and high directly is
        // exact because scale is positive and applies about the origin.
        candidates.Add((scale, basis.Key, extent.x / Mathf.Max(extent.z, 0.001f), rotation, low * scale, high * scale));
      }
    }

    float fullest = 0f;
    foreach ((float Scale, bool Game, float Broad, Quaternion Rotation, Vector3 Low, Vector3 High) candidate in candidates)
    {
      fullest = Mathf.Max(fullest, candidate.Scale);
    }

    // If the game's orientation reaches at least 90 percent of the fullest scale, only the game's orientations
    // are considered; otherwise every candidate within 0.03 of the fullest scale is.
    bool gameNearlyFull = false;
    foreach ((float Scale, bool Game, float Broad, Quaternion Rotation, Vector3 Low, Vector3 High) candidate in candidates)
    {
      if (candidate.Game && candidate.Scale >= fullest * 0.9f)
      {
        gameNearlyFull = true;
      }
    }

    int best = -1;
    for (int i = 0; i < candidates.Count; i++)
    {
      (float Scale, bool Game, float Broad, Quaternion Rotation, Vector3 Low, Vector3 High) candidate = candidates[i];
      // With a fullest scale of 0.8, a game candidate at 0.75 clears 0.72, so only game candidates
      // stay. Otherwise, anything at 0.77 or above stays.
      bool considered = gameNearlyFull ? candidate.Game && candidate.Scale >= fullest * 0.9f : candidate.Scale >= fullest - 0.03f;
      if (!considered)
      {
        continue;
      }

      // At least one candidate always passes its branch's test, so best is set before the loop
      // ends.
      if (best < 0 || Better(candidate.Scale, candidate.Broad, candidates[best].Scale, candidates[best].Broad))
      {
        best = i;
      }
    }

    (float Scale, bool Game, float Broad, Quaternion Rotation, Vector3 Low, Vector3 High) pick = candidates[best];
    // X and z centre the box on the hook, and y puts its top edge at hook height, so the item
    // hangs below.
    Vector3 center = new Vector3(hook.x - (pick.Low.x + pick.High.x) / 2f, hook.y - pick.High.y, hook.z - (pick.Low.z + pick.High.z) / 2f);

    return new Fit { Rotation = pick.Rotation, Scale = pick.Scale, Position = center, Low = pick.Low + center, High = pick.High + center, Game = pick.Game };
  }

  /// <summary>Near enough as good is better the flatter way round; the same rounded percentage is near enough.</summary>
  private static bool Better(float scale, float broad, float otherScale, float otherBroad)
  {
    // Scales are compared as whole percentages: 0.831 and 0.834 both show as 83, so the broader
    // one wins.
    float shown = Mathf.Round(scale * 100f), otherShown = Mathf.Round(otherScale * 100f);
    return shown == otherShown ? broad > otherBroad : shown > otherShown;
  }

  /// <summary>
  /// The orientation that puts the item's longest axis vertical (the sign says which way round), the next
  /// axis along the rack and the last one across.
  /// </summary>
  private static Quaternion AxisDown(int axis, int sign)
  {
    Vector3[] to = new Vector3[3];
    // The two axes other than the longest, in index order: for axis 1 they are 0 and 2.
    int broad = axis == 0 ? 1 : 0, last = axis == 2 ? 1 : 2;
    // to[i] is where local axis i should end up. The default sign of -1 sends the long axis
    // straight up, and a sign of 1 sends it down.
    to[axis] = new Vector3(0f, -sign, 0f);
    to[broad] = Vector3.right;
    to[last] = Vector3.forward;

    // Flipping the last axis keeps the frame right-handed.
    if (Vector3.Dot(Vector3.Cross(to[0], to[1]), to[2]) < 0f)
    {
      to[last] = -to[last];
    }

    // Since the frame is orthonormal and right-handed, the rotation looking along to[2] with up
    // to[1] sends each local axis to its entry.
    return Quaternion.LookRotation(to[2], to[1]);
  }

  /// <summary>The extent of a box's eight corners after turning them by the rotation.</summary>
  private static void Box(Bounds bounds, Quaternion rotation, out Vector3 low, out Vector3 high)
  {
    // Starting at infinities lets the first corner set both bounds.
    low = Vector3.positiveInfinity;
    high = Vector3.negativeInfinity;
    for (int i = 0; i < 8; i++)
    {
      // Each bit of i picks min or max on one axis: i = 5 sets bits 1 and 4, giving max x, min y,
      // max z.
      Vector3 corner = new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x, (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z);
      Vector3 turned = rotation * corner;
      low = Vector3.Min(low, turned);
      high = Vector3.Max(high, turned);
    }
  }
}
