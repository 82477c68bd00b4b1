/*
 * Ties tamed followers to a placed post and draws a rope and collar for each one. Interact picks
 * the follower nearest the post and sends a tie RPC to that animal. The animal's owner then writes
 * the post's ZDOID into the animal's ZDO and moves its patrol point beside the post. Every later
 * test of whether an animal is tied reads those two ZDO values back. Update rescans twice a second
 * to add or drop Rope entries, and LateUpdate rebuilds every rope and collar mesh each frame.
 * Harmony patches register the RPCs, keep tied animals' wandering and targets within reach, and
 * clear the tie on command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Extensions;
using Jotunn.Utils;
using HarmonyLib;

namespace EvlaLio;

// A hitching post: use it and the nearest of your following tamed animals is tied to it.
// How many it holds is what PostAnimals sets. Use it with the alternate key and every one
// of them is untied and follows you again.
//
// Each animal on it gets a rope, from one of the post's rings to a collar round its neck.
// The rope is redrawn in LateUpdate, after the animals have moved.
//
// Commanding a tied animal unties it.
public class Post : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Scales the ring offsets: each ring's position is Rings[i] * Size in the post's local space,
    /// so changing it moves where every rope starts.
    /// </summary>
    public const float Size = 1.0f;

    /// <summary>
    /// Together these hold the post's ZDOID on the animal's ZDO, its user ID as a long and its ID
    /// cut to an int. A TiedId of 0 counts as untied, which is what Untie and the command patch
    /// write back.
    /// </summary>
    const string TiedUser = "PotatoPost.User";
    const string TiedId = "PotatoPost.Id";
    // The rings on the post the ropes hang from.
    static readonly Vector3[] Rings = {
        new(0.28f,  1.55f, 0f),
        new(-0.28f, 1.55f, 0f),
    };
    /// <summary>
    /// Followers further than this many metres from the player, measured in 3D, are neither offered
    /// in the hover text nor tied.
    /// </summary>
    const float FollowersWithin = 20f;
    /// <summary>
    /// Horizontal distance from the post at which Tie puts a tied animal's patrol point.
    /// </summary>
    const float Beside = 1.5f;

    /// <summary>
    /// Set in Awake; Id and the hover and interact paths test it before using it.
    /// </summary>
    ZNetView view = null!;
    /// <summary>
    /// Time.time before which Update skips its rescan.
    /// </summary>
    float nextScan;

    const float RopeRadius = 0.028f;
    const int Sides = 12;               // round the rope
    const int Segments = 12;            // along the rope from the post to the collar
    /// <summary>
    /// Tube sets v to run / Twist, so the texture repeats once every 0.14 m of rope; 0.7 m of rope
    /// gives v = 5.
    /// </summary>
    const float Twist = 0.14f;          // one pattern lap per this much rope
    // The ropes are laid along curves, so they are cut into chords no longer than this before they become vertices.
    const float Spacing = 0.02f;
    /// <summary>
    /// Also the number of entries Radii must hold, since LateUpdate indexes it with b % Bins.
    /// </summary>
    const int Bins = 48;                // how finely round the neck the outline is taken
    // How far the collar bulges out towards the rope.
    const float Pull = 0.045f;
    /// <summary>
    /// Shared by every rope and collar; RopeLook builds it on first use and then keeps returning
    /// it.
    /// </summary>
    static Material? ropeLook;

    /// <summary>
    /// Drawing state for one animal, made by MakeRope and torn down by Remove.
    /// </summary>
    sealed class Rope
    {
        public Character? Animal;
        public int Ring;                     // 0 if the post's near ring, 1 if the far one
        public GameObject? Lead;             // from the post's rope ring to the animal
        public GameObject? Collar;           // that animal's own, round its neck
        public Mesh? Mesh;
        public Mesh? CollarMesh;
        public Transform? Neck;              // what the collar is worn on
        /// <summary>
        /// The collar's centre and two axes spanning its plane, stored in Neck's local space;
        /// LateUpdate turns them back into world space each frame so the collar follows the bone's
        /// pose.
        /// </summary>
        public Vector3 LocalCenter;
        public Vector3 LocalU;
        public Vector3 LocalV;
        public float[]? Radii;
    }

    /// <summary>
    /// Hooks the post's destroyed callback, so breaking the post sends every animal on it an untie
    /// that names no player.
    /// </summary>
    private void Awake()
    {
        view = GetComponent<ZNetView>();
        WearNTear? wear = GetComponent<WearNTear>();
        if (wear)
        {
            wear.m_onDestroyed += UntieAll;
        }
    }

    /// <summary>
    /// ZDOID.None while the view or its ZDO is missing; IsTiedTo rejects None, so nothing counts as
    /// tied to a post without a ZDO.
    /// </summary>
    ZDOID Id => view && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
    /// <summary>
    /// Both halves must match: an animal tied to a post with the same ID but a different UserID is
    /// not tied here.
    /// </summary>
    internal static bool IsTiedTo(ZDO? animal, ZDOID post) =>
        animal != null && !post.IsNone()
        && animal.GetLong(TiedUser, 0L) == post.UserID && animal.GetInt(TiedId, 0) == (int)post.ID;
    /// <summary>
    /// Any nonzero TiedId counts, whatever post it names; the patches use this because they have no
    /// post to compare against.
    /// </summary>
    internal static bool IsTied(ZDO? animal) => animal != null && animal.GetInt(TiedId, 0) != 0;

    // What is held here, in the world right now.
    List<Character> Tied()
    {
        // Scans every character that GetAllCharacters returns on each call, keeping only tamed
        // ones whose ZDO names this post.
        ZDOID id = Id;
        return Character.GetAllCharacters()
            .Where(c => c && c.IsTamed() && IsTiedTo(c.GetComponent<ZNetView>()?.GetZDO(), id))
            .ToList();
    }

    // The animals that are following this user.
    static List<Character> Following(Humanoid user) =>
        Character.GetAllCharacters()
            .Where(c => c && c.IsTamed()
                && c.GetComponent<MonsterAI>() is MonsterAI ai
                && ai.GetFollowTarget() == user.gameObject
                && Vector3.Distance(c.transform.position, user.transform.position) < FollowersWithin)
            .ToList();

    public float GetHoverOffset() => 0f;

    /// <summary>
    /// Localize replaces the $ token with the piece's display name.
    /// </summary>
    public string GetHoverName() =>
        Localization.instance.Localize("$piece_potato_post");

    /// <summary>
    /// With PostAnimals at 2, one animal tied and a follower nearby gives the tie prompt; two tied
    /// gives "Holds 2"; none tied and no follower gives the hint. The untie line is added whenever
    /// at least one animal is tied.
    /// </summary>
    public string GetHoverText()
    {
        if (!view || !view.IsValid())
        {
            return "";
        }
        List<Character> tied = Tied();
        string text = "$piece_potato_post";
        if (tied.Count > 0)
        {
            text += "\n" + string.Join(", ", tied.Select(c => c.GetHoverName()).ToArray()) + " tied here";
        }

        Player? player = Player.m_localPlayer;
        // Only the local player's followers count, and they are ranked by distance to the post, so
        // the name shown is the one Interact would tie.
        Character? next = player ? Following(player).OrderBy(c =>
            Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault() : null;
        if (next && tied.Count < Plugin.PostAnimals.Value)
        {
            text += $"\n[<color=yellow><b>$KEY_Use</b></color>] Tie {next.GetHoverName()}";
        }
        else if (tied.Count >= Plugin.PostAnimals.Value)
        {
            text += $"\nHolds {Plugin.PostAnimals.Value}";
        }
        else if (tied.Count == 0)
        {
            text += "\nBring a tamed animal that follows you";
        }
        if (tied.Count > 0)
        {
            text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Untie and lead away";
        }
        // Localize also swaps the $KEY tokens for the bound key names.
        return Localization.instance.Localize(text);
    }

    /// <summary>
    /// Held presses and non-player users do nothing. The alternate key sends an untie, naming this
    /// player, to every animal tied here, so each of them follows that player. Otherwise, if the
    /// post has room, one tie goes to the follower nearest the post. The return value only says a
    /// request was sent; the tie is applied by each animal's owner.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !view || !view.IsValid() || user is not Player player)
        {
            return false;
        }
        if (alt)
        {
            List<Character> held = Tied();
            foreach (Character c in held)
            {
                Send(c, "PotatoUntie", Id, player.GetZDOID());
            }
            return held.Count > 0;
        }
        // The limit is checked against the tied list as this machine sees it now.
        if (Tied().Count >= Plugin.PostAnimals.Value)
        {
            return false;
        }
        Character? animal = Following(player).OrderBy(c =>
            Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        if (!animal)
        {
            return false;
        }
        Send(animal, "PotatoTie", Id, player.GetZDOID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// The RPC goes on the animal's own view, and Tie and Untie act only where that view is owned.
    /// An animal without a valid view is skipped without notice.
    /// </summary>
    static void Send(Character animal, string rpc, ZDOID post, ZDOID player)
    {
        ZNetView? nview = animal.GetComponent<ZNetView>();
        if (nview && nview.IsValid())
        {
            nview.InvokeRPC(rpc, post, player);
        }
    }

    /// <summary>
    /// No player is named, so Untie gives each animal a patrol point where it stands instead of a
    /// follow target.
    /// </summary>
    void UntieAll()
    {
        foreach (Character c in Tied())
        {
            Send(c, "PotatoUntie", Id, ZDOID.None);
        }
    }

    // The animals tied here, which come and go, and each one's rope.
    readonly List<Rope> ropes = new();

    /// <summary>
    /// Headless servers draw nothing, so they skip this. The rescan is throttled to every 0.5 s
    /// because Tied walks every character. Stale ropes are destroyed first, then each newly tied
    /// animal gets one. Animals are matched by reference, so each has at most one rope.
    /// </summary>
    void Update()
    {
        if (GUIManager.IsHeadless())
            return;
        if (Time.time < nextScan)
        {
            return;
        }
        nextScan = Time.time + 0.5f;
        List<Character> held = Tied();

        // Untied, or gone from here: the rope goes with it.
        foreach (Rope stale in ropes.Where(r => !r.Animal || !held.Contains(r.Animal)).ToList())
        {
            Remove(stale);
            ropes.Remove(stale);
        }

        foreach (Character animal in held)
        {
            if (ropes.Any(r => r.Animal == animal))
            {
                continue;
            }
            ropes.Add(MakeRope(animal));
        }
    }

    /// <summary>
    /// The meshes were made per rope and are not destroyed with their holders, so each is destroyed
    /// explicitly. The shared material is left alone.
    /// </summary>
    static void Remove(Rope? rope)
    {
        if (rope == null)
        {
            return;
        }
        if (rope.Lead)
        {
            Destroy(rope.Lead);
        }
        if (rope.Collar)
        {
            Destroy(rope.Collar);
        }
        if (rope.Mesh)
        {
            Destroy(rope.Mesh);
        }
        if (rope.CollarMesh)
        {
            Destroy(rope.CollarMesh);
        }
    }
    // Where the collar sits, for the fit below to be measured against.
    static readonly AccessTools.FieldRef<Character, Transform> HeadBone =
        AccessTools.FieldRefAccess<Character, Transform>("m_head");
    static Transform? FindNeck(Character animal) => FindNeck(animal.transform, Head(animal), out _);
    /// <summary>
    /// Falls back to a name search when the head field holds null.
    /// </summary>
    static Transform? Head(Character animal) => HeadBone(animal) ?? NamedHead(animal.transform);

    /// <summary>
    /// Takes the shortest-named transform under the root whose name contains "head" and that has no
    /// Renderer, so a bone wins over a mesh: "Head" beats "Head_end". The root itself is never
    /// chosen.
    /// </summary>
    static Transform? NamedHead(Transform root) =>
        root.GetComponentsInChildren<Transform>(true)
            .Where(b => b != root && b.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0
                && b.GetComponent<Renderer>() == null)
            .OrderBy(b => b.name.Length).FirstOrDefault();

    // What the collar rests on. A neck bone above the head, then any neck bone nearest the head,
    // then the bone the head hangs from, then the head itself.
    internal static Transform? FindNeck(Transform root, Transform? head, out string how)
    {
        // Names containing "lace" are excluded, so a necklace attachment is not mistaken for a
        // neck bone.
        static bool Neckish(Transform b) =>
            b.name.IndexOf("neck", StringComparison.OrdinalIgnoreCase) >= 0
            && b.name.IndexOf("lace", StringComparison.OrdinalIgnoreCase) < 0;
        if (head)
        {
            // Walks up from the head's parent and stops at the root, so the root is never
            // returned.
            for (Transform? up = head.parent; up && up != root; up = up.parent)
            {
                if (Neckish(up))
                {
                    how = "neck bone";
                    return up;
                }
            }
        }
        // Searches the whole hierarchy, inactive objects included. The bone nearest the head by
        // squared distance is taken, or the first in hierarchy order when there is no head.
        List<Transform> all = root.GetComponentsInChildren<Transform>(true).Where(Neckish).ToList();
        if (all.Count > 0)
        {
            how = "neck bone (off the head's chain)";
            return head ? all.OrderBy(b => (b.position - head.position).sqrMagnitude).First() : all[0];
        }
        if (head && head.parent && head.parent != root)
        {
            how = "the bone the head hangs from";
            return head.parent;
        }
        // Returns null when there is no head, and MakeRope then gives the rope no collar.
        how = head ? "the head (no neck)" : "no head bone: rope ties to the body";
        return head;
    }

    // The rope for one animal, and the collar it ends in, fitted to the outline between the
    // neck and the head (or round the waist for the animals that wear it there).
    private Rope MakeRope(Character animal)
    {
        // The ring nearer the animal is picked once, at tie time, and kept. Ties go to ring 0.
        Rope rope = new() { Animal = animal, Mesh = new Mesh { name = "potato_post_rope" } };
        rope.Ring = (transform.TransformPoint(Rings[0] * Size) - animal.transform.position).sqrMagnitude
                    <= (transform.TransformPoint(Rings[1] * Size) - animal.transform.position).sqrMagnitude
            ? 0 : 1;
        // Marked dynamic because LateUpdate rewrites it every frame.
        rope.Mesh.MarkDynamic();
        rope.Lead = Holder("PotatoPostRope", rope.Mesh);
        Transform? head = Head(animal);
        rope.Neck = FindNeck(animal.transform, head, out _);
        NeckData.Save(animal, head, rope.Neck);
        // With no neck, the rope has a Lead but no collar, and LateUpdate ties it to a point above
        // the body's centre.
        if (!rope.Neck)
        {
            return rope;
        }

        string how = "neck";
        // Builds the debug line that reports each fit.
        string desc(float round, float at, Transform up, Transform down, string end) =>
            $"Hitching post: {Utils.GetPrefabName(animal.gameObject)} {how} ring {round + 0.14074336f:0.00} m round, " +
            $"{at:0.00} of the way from {up.name} to {down.name}{end}";

        // The collar is measured between the neck and the head; on an animal that wears it at
        // the waist, between the bones further up the head's chain.
        Transform spine = rope.Neck;
        // When the head is itself the neck there is nothing to measure between, so no fit is
        // tried.
        Transform? down = head && head != rope.Neck ? head : null;
        // Needs three ancestors above the head; if the chain is shorter, the neck measurement is
        // kept even for these animals.
        if (head && Waist(animal) && head.parent && head.parent.parent && head.parent.parent.parent)
        {
            spine = head.parent.parent.parent;
            down = head.parent.parent;
            how = "waist";
        }
        NeckRing.Fit? fit = null;
        bool rests = false;
        if (down)
        {
            // A throw while measuring is logged and treated as no fit, so the plain ring below is
            // used.
            try
            {
                fit = NeckRing.Rest(animal, spine, down, Bins, 0.022400001f);
                rests = fit != null;
                // Between is tried only when Rest returns nothing, and its result keeps rests
                // false.
                fit ??= NeckRing.Between(animal, spine.position, down.position, Bins, 0.022400001f, -1f);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Hitching post: couldn't measure " + animal.name + ": "
                    + error.GetBaseException().Message);
            }
        }

        // A rest-pose fit's values are stored as they are, as local to spine. Between's values are
        // treated as world positions and converted at the end instead.
        if (fit != null && rests)
        {
            rope.Neck = spine;
            rope.Radii = fit.Radii;
            rope.LocalCenter = fit.Center;
            rope.LocalU = fit.U;
            rope.LocalV = fit.V;
            Plugin.Log.LogDebug(desc(fit.Round, fit.At, spine, down!, " (rest pose)."));
            rope.CollarMesh = new Mesh { name = "potato_post_collar" };
            rope.CollarMesh.MarkDynamic();
            rope.Collar = Holder("PotatoPostCollar", rope.CollarMesh);
            return rope;
        }

        Vector3 center;
        Vector3 u;
        Vector3 v;
        if (fit != null)
        {
            center = fit.Center;
            u = fit.U;
            v = fit.V;
            rope.Radii = fit.Radii;
            // The collar rides on whichever bone the fit lies nearer. At 0.3 of the way from spine
            // to down rides on spine; at 0.7 it rides on down.
            rope.Neck = fit.At < 0.5f ? spine : down;
            Plugin.Log.LogDebug(desc(fit.Round, fit.At, spine, down!, "."));
        }
        else
        {
            // No outline: a plain circle centred on the neck, in the plane across the
            // spine-to-head direction, or across the body's forward.
            center = rope.Neck.position;
            Vector3 along = down ? down.position - spine.position : animal.transform.forward;
            if (along.sqrMagnitude < 0.0001f)
            {
                along = animal.transform.forward;
            }
            along.Normalize();
            // u and v are perpendicular to along and to each other. If along lies on the body's up
            // axis, world right is crossed instead so u is not zero.
            u = Vector3.Cross(along, animal.transform.up);
            if (u.sqrMagnitude < 0.0001f)
            {
                u = Vector3.Cross(along, Vector3.right);
            }
            u.Normalize();
            v = Vector3.Cross(along, u).normalized;
            // Every bin gets 0.26 of the character's radius, kept between 0.08 and 0.38 m. A
            // radius of 0.5 gives 0.13; a radius of 2 gives 0.52, clamped to 0.38.
            rope.Radii = Enumerable.Repeat(Mathf.Clamp(animal.GetRadius() * 0.26f, 0.08f, 0.38f), Bins).ToArray();
            Plugin.Log.LogDebug("Hitching post: " + Utils.GetPrefabName(animal.gameObject)
                + " no outline found round the " + how + ", plain ring.");
        }
        rope.LocalCenter = rope.Neck!.InverseTransformPoint(center);
        rope.LocalU = rope.Neck.InverseTransformDirection(u);
        rope.LocalV = rope.Neck.InverseTransformDirection(v);

        rope.CollarMesh = new Mesh { name = "potato_post_collar" };
        rope.CollarMesh.MarkDynamic();
        rope.Collar = Holder("PotatoPostCollar", rope.CollarMesh);
        return rope;
    }

    /// <summary>
    /// Holders are children of the post with an identity local pose, so Tube's vertices are in the
    /// post's space and the meshes move with the post.
    /// </summary>
    private GameObject Holder(string name, Mesh mesh)
    {
        GameObject holder = new(name);
        holder.transform.SetParent(transform, false);
        holder.AddComponent<MeshFilter>().sharedMesh = mesh;
        holder.AddComponent<MeshRenderer>().sharedMaterial = RopeLook();
        return holder;
    }

    // Which animals wear their collar round the waist rather than the neck.
    static readonly string[] Waisted = { "Greydwarf", "Greyling" };
    /// <summary>
    /// A case-insensitive prefix match on the prefab name, so any prefab whose name starts with one
    /// of these counts.
    /// </summary>
    static bool Waist(Character animal) =>
        Waisted.Any(pre => Utils.GetPrefabName(animal.gameObject).StartsWith(pre, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Each rope first gets its tie point, then the collar round that point, whose point facing the
    /// post becomes the rope's end. A sagging curve is then hung from the ring to that end. A
    /// destroyed animal is skipped here until Update's next rescan drops its rope.
    /// </summary>
    private void LateUpdate()
    {
        // After the animals have moved, so the rope follows where each one is standing.
        foreach (Rope rope in ropes)
        {
            Character animal = rope.Animal!;
            if (!animal || rope.Mesh == null)
            {
                continue;
            }
            Vector3 tie = rope.Neck ? rope.Neck.TransformPoint(rope.LocalCenter)
                : animal.GetCenterPoint() + Vector3.up * (animal.GetRadius() * 0.4f);
            Vector3 ring = transform.TransformPoint(Rings[rope.Ring] * Size);
            Vector3 end = tie;

            // The collar, pulled out a little towards the post; the rope leaves it at the
            // point that faces the post most.
            if (rope.Neck && rope.CollarMesh != null)
            {
                Vector3 side = rope.Neck.TransformDirection(rope.LocalU).normalized;
                Vector3 up = rope.Neck.TransformDirection(rope.LocalV).normalized;
                // The normal to the collar's plane. The direction to the ring is flattened into
                // that plane, so the bulge stays in the collar; if the ring lies along the normal,
                // the collar bulges sideways instead.
                Vector3 normal = Vector3.Cross(side, up);
                Vector3 toRing = Vector3.ProjectOnPlane(ring - tie, normal);
                Vector3 bulge = toRing.sqrMagnitude > 0.0001f ? toRing.normalized : side;

                // Bins + 1 points, the last one repeating bin 0, so the tube closes. Each angle is
                // taken at the middle of its bin.
                Vector3[] collarPoints = new Vector3[Bins + 1];
                float high = -2f;
                for (int b = 0; b <= Bins; b++)
                {
                    float angle = (b % Bins + 0.5f) / Bins * Mathf.PI * 2f;
                    Vector3 direction = side * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                    float facing = Vector3.Dot(direction, bulge);
                    // The bulge is Pull times the sixth power of how much a point faces the post.
                    // It is the full 0.045 m straight at the post, about 0.0007 m at 60 degrees
                    // off, and none on the far half.
                    float round = Mathf.Max(0f, facing);
                    collarPoints[b] = tie + direction * (rope.Radii![b % Bins] + Pull * round * round * round * round * round * round);
                    // The point facing the post most becomes the rope's end. high starts below any
                    // possible dot product, so one point is always chosen.
                    if (facing > high)
                    {
                        high = facing;
                        end = collarPoints[b];
                    }
                }
                // The collar is the same rope tube, laid round the ring of points.
                Tube(rope.CollarMesh!, collarPoints, rope.Collar!.transform);
            }

            // A line between the two: a curve that hangs when there is slack in it.
            float gap = Vector3.Distance(ring, end);
            // Sag grows the nearer the animal is to the post: (PostRope - gap) is clamped to
            // 0..1.2, halved, then 0.05 is added. With PostRope 3 and a gap of 2 m, slack is 0.55.
            // At or past full length it stays 0.05, so the rope never runs dead straight.
            float slack = Mathf.Clamp(Plugin.PostRope.Value - gap, 0f, 1.2f) * 0.5f + 0.05f;
            Vector3[] points = new Vector3[Segments + 1];
            for (int i = 0; i <= Segments; i++)
            {
                float t = i / (float)Segments;
                // 4t(1 - t) is 0 at both ends and 1 at t = 0.5, so the middle of the rope hangs
                // slack metres below the straight line.
                points[i] = Vector3.Lerp(ring, end, t) + Vector3.down * (slack * 4f * t * (1f - t));
            }
            Tube(rope.Mesh, Resample(points), rope.Lead!.transform);
        }
    }

    /// <summary>
    /// Frees only the drawing; the tie data on each animal's ZDO is left as it is.
    /// </summary>
    private void OnDestroy()
    {
        foreach (Rope rope in ropes)
        {
            Remove(rope);
        }
        ropes.Clear();
    }

    // The points a rope is laid along, turned into ones an even distance apart.
    static Vector3[] Resample(Vector3[] points)
    {
        // Measures the polyline, then walks it placing points at equal arc-length steps. The chord
        // count is ceil(track / Spacing), kept between 2 and 600, and one more point is added. 1.5
        // m gives 75 chords and 76 points; anything past 12 m is capped at 601 points, so the
        // chords grow longer. The input needs at least two points.
        float track = 0f;
        for (int i = 1; i < points.Length; i++)
        {
            track += Vector3.Distance(points[i - 1], points[i]);
        }
        int parts = Mathf.Clamp(Mathf.CeilToInt(track / Spacing), 2, 600) + 1;
        Vector3[] cut = new Vector3[parts];
        int leg = 1;
        float passed = 0f;
        float between = Vector3.Distance(points[0], points[1]);
        for (int i = 0; i < parts; i++)
        {
            float at = track * i / (parts - 1);
            // Moves on to the leg holding this distance. A zero-length leg interpolates at 0
            // rather than dividing by zero.
            while (leg < points.Length - 1 && at > passed + between)
            {
                passed += between;
                leg++;
                between = Vector3.Distance(points[leg - 1], points[leg]);
            }
            cut[i] = Vector3.Lerp(points[leg - 1], points[leg],
                between > 0f ? Mathf.Clamp01((at - passed) / between) : 0f);
        }
        return cut;
    }

    /// <summary>
    /// Builds one ring of Sides + 1 vertices per point; the extra vertex repeats the first angle so
    /// u runs from 0 to 1 without a seam. Each ring's frame comes from the local direction crossed
    /// with world up, or with world right when the rope is nearly vertical. Needs at least two
    /// points.
    /// </summary>
    static void Tube(Mesh mesh, Vector3[] points, Transform holder)
    {
        int rings = points.Length;
        var vertices = new Vector3[rings * (Sides + 1)];
        var normals = new Vector3[vertices.Length];
        var uvs = new Vector2[vertices.Length];
        var triangles = new int[(rings - 1) * Sides * 6];
        float run = 0f;
        for (int r = 0; r < rings; r++)
        {
            // The last ring has no next point, so it uses the segment coming into it.
            Vector3 axis = (r < rings - 1 ? points[r + 1] - points[r] : points[r] - points[r - 1]).normalized;
            if (r > 0)
            {
                run += Vector3.Distance(points[r], points[r - 1]);
            }
            Vector3 forward = axis;
            Vector3 side = Vector3.Cross(forward, Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up).normalized;
            Vector3 up = Vector3.Cross(forward, side);
            for (int s = 0; s <= Sides; s++)
            {
                float ang = s * Mathf.PI * 2f / Sides;
                Vector3 dir = side * Mathf.Cos(ang) + up * Mathf.Sin(ang);
                int i = r * (Sides + 1) + s;
                // Three strands go round the tube, shifting one lap for every Twist of rope. drape
                // keeps the radius between 0.84 and 1.0 of RopeRadius, about 0.0235 to 0.028 m.
                float spin = 3f * s / Sides - run / Twist;
                float drape = 0.84f + 0.16f * Mathf.Cos(spin * Mathf.PI * 2f);
                // Stored in the holder's local space, so the mesh renders correctly under the
                // holder's transform.
                vertices[i] = holder.InverseTransformPoint(points[r] + dir * (RopeRadius * drape));
                normals[i] = holder.InverseTransformDirection(dir);
                uvs[i] = new Vector2(s / (float)Sides, run / Twist);
            }
        }
        int t = 0;
        for (int r = 0; r < rings - 1; r++)
        {
            for (int s = 0; s < Sides; s++)
            {
                // j is the same side on the next ring; each quad between them is split into two
                // triangles.
                int i = r * (Sides + 1) + s;
                int j = i + Sides + 1;
                triangles[t++] = i;
                triangles[t++] = j;
                triangles[t++] = i + 1;
                triangles[t++] = i + 1;
                triangles[t++] = j;
                triangles[t++] = j + 1;
            }
        }
        // Clear comes first so the old triangles never index past the new vertex array when the
        // count changes.
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
    }

    // One material for all of them, so one drawcall however many are tied.
    static Material RopeLook()
    {
        // Copies a material from Jotunn's prefab cache, or makes a Standard one if that is
        // missing. It then paints a 12×12 point-filtered, repeating texture and removes the
        // metallic and bump maps.
        if (ropeLook)
        {
            return ropeLook;
        }
        Material? src = PrefabManager.Cache.GetPrefab<Material>("ironchest");
        ropeLook = src ? new Material(src) : new Material(Shader.Find("Standard"));
        ropeLook.name = "potato_post_rope";
        var tex = new Texture2D(12, 12, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Repeat,
            name = "potato_rope_d",
        };
        Color strand = new(0.82f, 0.70f, 0.48f);
        Color shade = new(0.66f, 0.54f, 0.35f);
        Color worn = new(0.36f, 0.27f, 0.17f);
        for (int y = 0; y < 12; y++)
        {
            for (int x = 0; x < 12; x++)
            {
                // 3 laps across x less one across y gives three diagonal bands over the width,
                // which line up with Tube's three strands because u is s / Sides.
                float twist = 3f * (x + 0.5f) / 12f - (y + 0.5f) / 12f;
                float lay = twist - Mathf.Floor(twist);
                Color c = lay < 0.12f || lay > 0.9f ? worn
                    : lay < 0.30f || lay > 0.75f ? shade : strand;
                // A scattered pattern of lighter pixels on the main strand colour.
                if (c == strand && (x * 7 + y * 3) % 5 == 0)
                {
                    c = Color.Lerp(strand, Color.white, 0.25f);
                }
                tex.SetPixel(x, y, c);
            }
        }
        tex.Apply();
        ropeLook.SetTexture("_MainTex", tex);
        if (ropeLook.HasProperty("_Color"))
        {
            ropeLook.SetColor("_Color", Color.white);
        }
        // A transparent black 1×1 texture replaces any metallic maps, so none of the copied
        // material's metallic look remains.
        var none = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        none.SetPixel(0, 0, new Color(0, 0, 0, 0));
        none.Apply();
        if (ropeLook.HasProperty("_MetallicTex"))
        {
            ropeLook.SetTexture("_MetallicTex", none);
        }
        if (ropeLook.HasProperty("_MetallicGlossMap"))
        {
            ropeLook.SetTexture("_MetallicGlossMap", none);
        }
        if (ropeLook.HasProperty("_BumpMap"))
        {
            ropeLook.SetTexture("_BumpMap", null);
        }
        if (ropeLook.HasProperty("_Metallic"))
        {
            ropeLook.SetFloat("_Metallic", 0f);
        }
        return ropeLook;
    }

    // Run by the animal's owner: it stops following, and patrols a spot beside the post.
    static void Tie(Tameable tame, ZNetView nview, ZDOID post, ZDOID player)
    {
        if (!nview.IsOwner() || post.IsNone())
        {
            return;
        }
        MonsterAI? ai = tame.GetComponent<MonsterAI>();
        GameObject? postObject = ZNetScene.instance.FindInstance(post);
        if (!ai || !postObject)
        {
            return;
        }
        ZDO zdo = nview.GetZDO();
        zdo.Set(TiedUser, post.UserID);
        zdo.Set(TiedId, (int)post.ID);
        ai.SetFollowTarget(null);
        zdo.Set(ZDOVars.s_follow, "");
        // An animal 3 m east of the post gets a patrol point 1.5 m east of it.
        Vector3 away = tame.transform.position - postObject.transform.position;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f)
        {
            away = postObject.transform.forward;
        }
        zdo.Set(ZDOVars.s_patrolPoint, postObject.transform.position + away.normalized * Beside);
        zdo.Set(ZDOVars.s_patrol, true);
        // The message appears only when the tying player is the local player on the machine
        // running this.
        Player? tier = ZNetScene.instance.FindInstance(player)?.GetComponent<Player>();
        if (tier == Player.m_localPlayer && tier)
        {
            tier.Message(MessageHud.MessageType.Center, tame.GetHoverName() + " is tied");
        }
    }

    // Run by the animal's owner: it follows the player who untied it, or else patrols where it stands.
    static void Untie(Tameable tame, ZNetView nview, ZDOID post, ZDOID player)
    {
        // Does nothing unless this machine owns the animal and it is tied to this exact post, so a
        // request naming another post is ignored.
        ZDO zdo = nview.GetZDO();
        if (!nview.IsOwner() || !IsTiedTo(zdo, post))
        {
            return;
        }
        zdo.Set(TiedUser, 0L);
        zdo.Set(TiedId, 0);
        MonsterAI? ai = tame.GetComponent<MonsterAI>();
        // A None player, as from UntieAll, or a player not found here leaves the animal without a
        // leader.
        Player? leader = player.IsNone() ? null : ZNetScene.instance.FindInstance(player)?.GetComponent<Player>();
        if (ai && leader)
        {
            ai.ResetPatrolPoint();
            ai.SetFollowTarget(leader.gameObject);
            zdo.Set(ZDOVars.s_follow, leader.GetPlayerName());
            return;
        }
        if (ai)
        {
            ai.SetPatrolPoint();
        }
    }

    /// <summary>
    /// Reads BaseAI's private m_nview field.
    /// </summary>
    static readonly AccessTools.FieldRef<BaseAI, ZNetView> AiView =
        AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");

    // Where a tied animal is held, or false when it is not tied.
    static bool TiedPoint(BaseAI ai, out Vector3 point)
    {
        point = Vector3.zero;
        ZDO? zdo = AiView(ai)?.GetZDO();
        if (!IsTied(zdo))
        {
            return false;
        }
        point = zdo!.GetVec3(ZDOVars.s_patrolPoint, ai.transform.position);
        return true;
    }

    // Tying, patching Tameable. The RPCs go on the animal, not the post.
    [HarmonyPatch(typeof(Tameable), "Awake")]
    private static class Rpcs
    {
        /// <summary>
        /// Registered on every tameable that has a ZDO, so any tame animal can receive the tie
        /// RPCs.
        /// </summary>
        private static void Postfix(Tameable __instance)
        {
            ZNetView? nview = __instance.GetComponent<ZNetView>();
            if (!nview || nview.GetZDO() == null)
            {
                return;
            }
            nview.Register<ZDOID, ZDOID>("PotatoTie",
                (_, post, player) => Post.Tie(__instance, nview, post, player));
            nview.Register<ZDOID, ZDOID>("PotatoUntie",
                (_, post, player) => Post.Untie(__instance, nview, post, player));
        }
    }

    // Wandering: a tied animal stays within the rope's reach of the post.
    [HarmonyPatch(typeof(BaseAI), "RandomMovement")]
    private static class ShortRope
    {
        /// <summary>
        /// A delegate to BaseAI's private MoveTo, called with dt, goal, stop distance and run.
        /// </summary>
        static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo"));

        /// <summary>
        /// When the wander centre is the post and the animal is beyond PostRope of it, it walks
        /// back until within a quarter of the rope, and the random step is skipped. Otherwise the
        /// range is capped at half the rope: with PostRope 4, at 2. __state holds the old range,
        /// and -1 means there is nothing to restore.
        /// </summary>
        private static bool Prefix(BaseAI __instance, float dt, Vector3 centerPoint, out float __state)
        {
            __state = -1f;
            if (!Post.TiedPoint(__instance, out Vector3 post))
            {
                return true;
            }

            // Wandering about the post but out past the rope: walk back to it.
            if (Utils.DistanceXZ(centerPoint, post) < 0.5f
                && Utils.DistanceXZ(__instance.transform.position, post) > Plugin.PostRope.Value)
            {
                MoveTo(__instance, dt, post, Plugin.PostRope.Value * 0.25f, false);
                return false;
            }

            // Otherwise the game's own random walk, with its range cut down to the rope.
            __state = __instance.m_randomMoveRange;
            __instance.m_randomMoveRange = Mathf.Min(__instance.m_randomMoveRange, Plugin.PostRope.Value * 0.5f);
            return true;
        }

        /// <summary>
        /// Finalizers run even when the method throws, so the range is always put back.
        /// </summary>
        private static void Finalizer(BaseAI __instance, float __state)
        {
            if (__state >= 0f)
            {
                __instance.m_randomMoveRange = __state;
            }
        }
    }

    // Fighting: a tied animal drops any target further from the post than the rope and a swing reach.
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    private static class RopeHoldsInFights
    {
        static readonly AccessTools.FieldRef<MonsterAI, Character?> Target =
            AccessTools.FieldRefAccess<MonsterAI, Character?>("m_targetCreature");
        static readonly AccessTools.FieldRef<MonsterAI, StaticTarget?> Static =
            AccessTools.FieldRefAccess<MonsterAI, StaticTarget?>("m_targetStatic");
        const float Swing = 3f;

        /// <summary>
        /// Reach is the rope plus Swing, measured flat from the post. With PostRope 4, any creature
        /// or static target beyond 7 m is dropped.
        /// </summary>
        private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            if (!Post.TiedPoint(__instance, out Vector3 post))
            {
                return;
            }
            float reach = Plugin.PostRope.Value + Swing;
            Character? target = Target(__instance);
            if (target && Utils.DistanceXZ(target.transform.position, post) > reach)
            {
                Target(__instance) = null;
                canHearTarget = false;
                canSeeTarget = false;
            }
            StaticTarget? which = Static(__instance);
            if (which && Utils.DistanceXZ(which.transform.position, post) > reach)
            {
                Static(__instance) = null;
            }
        }
    }

    // Commanding a tied animal unties it.
    [HarmonyPatch(typeof(Tameable), "RPC_Command")]
    private static class CommandUnties
    {
        static readonly AccessTools.FieldRef<Tameable, ZNetView?> View =
            AccessTools.FieldRefAccess<Tameable, ZNetView?>("m_nview");

        /// <summary>
        /// Clears the tie on the owner before the original command runs; non-owners and untied
        /// animals are left alone.
        /// </summary>
        private static void Prefix(Tameable __instance)
        {
            ZDO? zdo = View(__instance)?.GetZDO();
            if (zdo == null || !View(__instance)!.IsOwner() || !Post.IsTied(zdo))
            {
                return;
            }
            zdo.Set(TiedUser, 0L);
            zdo.Set(TiedId, 0);
        }
    }
}
