// The salt lick keeps tamed animals fed; the hitching post ties, unties, holds and ropes them.
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EvlaLio.Tests;

/// <summary>
/// Most tests start from Host.World, a fresh world with every setting at its default, and build the
/// post and lick through the Hammer as the player would.
/// </summary>
public class PostTests
{
    /// <summary>
    /// Spawns and tames an animal and nothing more, so it neither follows nor is tied until a test
    /// commands it.
    /// </summary>
    static Tameable Tamed(string prefab, Vector3 at)
    {
        var animal = Vanilla.Spawn(prefab, at).GetComponent<Character>();
        animal.SetTamed(true);
        return animal.GetComponent<Tameable>();
    }

    static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// An animal counts as following when its MonsterAI's follow target is the player's own
    /// GameObject.
    /// </summary>
    static bool Follows(Component c, Player player) => c.GetComponent<MonsterAI>().GetFollowTarget() == player.gameObject;

    /// <summary>
    /// A tied animal is held at its AI's patrol point. Asserts that one is set before returning it.
    /// </summary>
    static Vector3 HeldAt(Component c)
    {
        Assert.True(c.GetComponent<MonsterAI>().GetPatrolPoint(out var point));
        return point;
    }

    /// <summary>A post at (0, 0, 5) with a tamed boar following the player tied to it from 3 m east of the post.</summary>
    static (Player, Post, Tameable) TiedBoar()
    {
        var player = Host.World();
        var post = Host.Place<Post>("piece_potato_post", new Vector3(0f, 0f, 5f));
        var boar = Tamed("Boar", new Vector3(3f, 0f, 5f));
        // Commanding makes the boar follow the player, and the post ties a follower.
        boar.Command(player);
        Assert.True(post.Interact(player, false, false));
        return (player, post, boar);
    }

    [Fact]
    public void LickKeepsTamedAnimalsInReachFed()
    {
        Host.World();
        var boar = Tamed("Boar", new Vector3(20f, 0f, 0f));
        // Last fed 700 s ago, the boar is hungry on its own. With the lick 5 m away, 8:20 (500 s)
        // remain: 1200 − 700, which fits a 600 s fed time doubled.
        Zdo(boar).Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks - 700 * System.TimeSpan.TicksPerSecond);
        Assert.True(boar.IsHungry());
        var lick = Host.Place<Lick>("piece_potato_lick", new Vector3(20f, 0f, 5f));
        Assert.False(boar.IsHungry());
        Assert.EndsWith("\nFed for 8:20 more (Auðhumla's Lick)", boar.GetHoverText());
        var hover = lick.GetHoverText();
        Assert.Contains("Tamed animals within 10 m stay fed 2x as long", hover);
        Assert.Contains("1 tamed nearby", hover);
        // Moved to 25 m from the lick, beyond its 10 m reach, the boar is hungry again, and
        // neither hover counts or names it.
        boar.transform.position = new Vector3(20f, 0f, 30f);
        Assert.True(boar.IsHungry());
        Assert.DoesNotContain("Fed for", boar.GetHoverText());
        Assert.Contains("0 tamed nearby", lick.GetHoverText());
    }

    [Fact]
    public void UseTiesTheNearestFollower()
    {
        var player = Host.World();
        var post = Host.Place<Post>("piece_potato_post", new Vector3(0f, 0f, 5f));
        var boar = Tamed("Boar", new Vector3(3f, 0f, 5f));
        // The boar stands 3 m from the post and the hen about 9.2 m (6 and 7 m off on x and z), so
        // the boar is the nearest follower.
        var hen = Tamed("Hen", new Vector3(-6f, 0f, -2f));
        boar.Command(player);
        hen.Command(player);
        Assert.True(Follows(boar, player) && Follows(hen, player));
        Assert.True(post.Interact(player, false, false));
        Assert.Equal("Boar is tied", Host.LastMessage(player));
        Assert.False(Follows(boar, player));
        Assert.True(Follows(hen, player));
        // Held halfway between the post at x 0 and where the boar stood at x 3.
        Assert.Equal(new Vector3(1.5f, 0f, 5f), HeldAt(boar));
        var hover = post.GetHoverText();
        Assert.Contains("Boar tied here", hover);
        Assert.Contains("] Tie Hen", hover);
        Assert.Contains("Untie and lead away", hover);
        // With the limit at 1, the tied boar fills the post: Interact refuses, and the hen keeps
        // following.
        Host.Setting<int>("Post animals").Value = 1;
        hover = post.GetHoverText();
        Assert.Contains("Holds 1", hover);
        Assert.DoesNotContain("Tie Hen", hover);
        Assert.False(post.Interact(player, false, false));
        Assert.True(Follows(hen, player));
    }

    [Fact]
    public void AltUseCommandAndBreakingUntie()
    {
        var (player, post, boar) = TiedBoar();
        // Alternate use unties the boar and sets it following the player.
        Assert.True(post.Interact(player, false, true));
        Assert.True(Follows(boar, player));
        Assert.DoesNotContain("tied here", post.GetHoverText());

        Assert.True(post.Interact(player, false, false));
        Assert.False(Follows(boar, player));
        // Commanding a tied animal also unties it.
        boar.Command(player);
        Assert.True(Follows(boar, player));
        Assert.DoesNotContain("tied here", post.GetHoverText());

        Assert.True(post.Interact(player, false, false));
        // Moved before the break, the boar is released where it stands: its patrol point becomes
        // (2, 0, 7) and it does not follow.
        boar.transform.position = new Vector3(2f, 0f, 7f);
        post.GetComponent<WearNTear>().Break();
        Assert.False(Post.IsTied(Zdo(boar)));
        Assert.False(Follows(boar, player));
        Assert.Equal(new Vector3(2f, 0f, 7f), HeldAt(boar));
    }

    [Fact]
    public void TiedAnimalStaysOnTheRope()
    {
        var (_, _, boar) = TiedBoar();
        var held = HeldAt(boar);
        var ai = boar.GetComponent<MonsterAI>();
        // Past the rope it walks straight back to where it is held, to within a quarter of the rope.
        boar.transform.position = held + new Vector3(8f, 0f, 0f);
        Host.Run(1f);
        // Starting 8 m east of its hold, one second of frames brings it 1 to 3 m back along x
        // only. Four more seconds bring it within about 2 m.
        Assert.InRange(boar.transform.position.x - held.x, 5f, 7f);
        Assert.True(Mathf.Abs(boar.transform.position.z - held.z) < 1e-3f);
        Host.Run(4f);
        Assert.True(Utils.DistanceXZ(boar.transform.position, held) <= 2.01f);
        // Within it, it wanders no further than half the rope, and its own range is put back after.
        float furthest = 0f;
        // 40 s of frames in 0.1 s steps track the furthest the boar strays from its hold.
        for (int i = 0; i < 400; i++)
        {
            Host.Run(0.1f);
            furthest = Mathf.Max(furthest, Utils.DistanceXZ(boar.transform.position, held));
        }
        Assert.True(furthest <= 2.3f, "wandered " + furthest);
        Assert.Equal(4f, ai.m_randomMoveRange);

        // m_targetCreature is private, so a field reference reads it.
        var target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        var greyling = Vanilla.Spawn("Greyling", held + new Vector3(0f, 0f, 10f));
        // The greyling's AI is off so it stays where it is put. At 10 m the boar picks no target;
        // at 5 m it targets the greyling.
        greyling.GetComponent<MonsterAI>().enabled = false;
        Host.Run(0.1f);
        Assert.Null(target(ai));
        greyling.transform.position = held + new Vector3(0f, 0f, 5f);
        Host.Run(0.1f);
        Assert.Same(greyling.GetComponent<Character>(), target(ai));
    }

    [Fact]
    public void RopeRunsFromARingToACollarRoundTheNeck()
    {
        var (player, post, boar) = TiedBoar();
        Host.Run(1f);
        var neck = boar.transform.Find("Visual/Skeleton/Hips/Spine/Neck");
        var rope = World(post.transform.Find("PotatoPostRope"));
        var collar = World(post.transform.Find("PotatoPostCollar"));
        // The ring point is in the post's local space. The rope's first vertex must start within 5
        // cm of it.
        var ring = post.transform.TransformPoint(new Vector3(0.28f, 1.55f, 0f));
        Assert.True(Vector3.Distance(rope.First(), ring) < 0.05f);
        var axis = (neck.Find("Head").position - neck.position).normalized;
        // The collar lies 0.1 to 0.22 m from the neck bone, within 4 cm of the plane through the
        // neck square to the neck-to-head direction. The rope's last vertex ends within 6 cm of a
        // collar vertex.
        Assert.All(collar, p => Assert.InRange(Vector3.Distance(p, neck.position), 0.1f, 0.22f));
        Assert.All(collar, p => Assert.InRange(Vector3.Dot(p - neck.position, axis), -0.04f, 0.04f));
        Assert.True(collar.Min(p => Vector3.Distance(p, rope.Last())) < 0.06f);

        // Untied, the rope goes; a boar with no head or neck bones gets a rope to its body and no collar.
        Assert.True(post.Interact(player, false, true));
        var bare = Tamed("Boar", new Vector3(-3f, 0f, 5f)).GetComponent<Character>();
        // Clearing m_head and renaming every Neck and Head bone leaves no head or neck to find.
        bare.m_head = null;
        foreach (var bone in bare.GetComponentsInChildren<Transform>().Where(b => b.name is "Neck" or "Head"))
            bone.name = "Bone";
        boar.Command(player); // following since the untie: told to stay
        bare.GetComponent<Tameable>().Command(player);
        Assert.True(post.Interact(player, false, false));
        Host.Run(1f);
        // A single rope child means the first boar's rope went on untie. The new rope reaches
        // within 5 cm of a point 0.4 of the radius above the body's centre.
        Assert.Single(post.transform.Cast<Transform>(), t => t.name == "PotatoPostRope");
        Assert.Null(post.transform.Find("PotatoPostCollar"));
        var body = bare.GetCenterPoint() + Vector3.up * (bare.GetRadius() * 0.4f);
        Assert.True(World(post.transform.Find("PotatoPostRope")).Min(p => Vector3.Distance(p, body)) < 0.05f);
    }

    /// <summary>
    /// Mesh vertices are in the holder's local space; TransformPoint turns each into a world point.
    /// </summary>
    static Vector3[] World(Transform holder) =>
        holder.GetComponent<MeshFilter>().sharedMesh.vertices.Select(holder.TransformPoint).ToArray();

    [Fact]
    public void FindNeckPrefersTheNeckAboveTheHead()
    {
        // The bones form root > Spine > Neck > Head > Necklace, plus Neck_far on root at z 9.
        var root = new GameObject("animal").transform;
        Transform Bone(string name, Transform parent, Vector3 at)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.position = at;
            return bone;
        }
        var spine = Bone("Spine", root, Vector3.zero);
        var neck = Bone("Neck", spine, new Vector3(0f, 0f, 1f));
        var head = Bone("Head", neck, new Vector3(0f, 0f, 2f));
        var far = Bone("Neck_far", root, new Vector3(0f, 0f, 9f));
        Bone("Necklace", head, new Vector3(0f, 0f, 2f));
        // A neck on the head's own chain wins over Neck_far. Necklace, below the head, is returned
        // in none of the cases here.
        Assert.Same(neck, Post.FindNeck(root, head, out var how));
        Assert.Equal("neck bone", how);

        neck.name = "Chest";
        // With no neck above the head, a neck-named bone elsewhere is taken. neck2 at z 3, 1 m
        // from the head, wins over Neck_far 7 m off; with no head given, Neck_far is returned.
        Assert.Same(far, Post.FindNeck(root, head, out how));
        Assert.Equal("neck bone (off the head's chain)", how);
        var near = Bone("neck2", root, new Vector3(0f, 0f, 3f));
        Assert.Same(near, Post.FindNeck(root, head, out _));
        Assert.Same(far, Post.FindNeck(root, null, out _));

        far.name = "Tail";
        near.name = "Tail";
        // With no neck-named bone left, the head's parent is taken. Once the head hangs from root,
        // the head itself is taken; with neither a head nor a neck, the result is null.
        Assert.Same(neck, Post.FindNeck(root, head, out how));
        Assert.Equal("the bone the head hangs from", how);
        head.SetParent(root, true);
        Assert.Same(head, Post.FindNeck(root, head, out how));
        Assert.Equal("the head (no neck)", how);
        Assert.Null(Post.FindNeck(root, null, out how));
        UnityEngine.Object.Destroy(root.gameObject);
    }

    /// <summary>
    /// Resample is private and static, so it is reached through reflection; Invoke returns the
    /// array as an object.
    /// </summary>
    static readonly MethodInfo ResampleMethod = AccessTools.Method(typeof(Post), "Resample");

    static Vector3[] Resample(params Vector3[] points) => (Vector3[])ResampleMethod.Invoke(null, new object[] { points });

    [Fact]
    public void ResampleSpacesPointsEvenly()
    {
        // 1.5 m round a corner: 75 chords of 0.02 m, the ends and the corner kept.
        var cut = Resample(Vector3.zero, new Vector3(0.4f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(1f, 0.5f, 0f));
        // Legs of 0.4, 0.6 and 0.5 m make 1.5 m: 75 chords of 0.02 m and 76 points. The corner at
        // (1, 0, 0) lies 1.0 m along, at point 1.0 / 0.02 = 50.
        Assert.Equal(76, cut.Length);
        Assert.Equal(Vector3.zero, cut[0]);
        Assert.True(Vector3.Distance(cut[^1], new Vector3(1f, 0.5f, 0f)) < 1e-4f);
        Assert.True(Vector3.Distance(cut[50], new Vector3(1f, 0f, 0f)) < 1e-4f);
        for (int i = 1; i < cut.Length; i++)
            Assert.InRange(Vector3.Distance(cut[i - 1], cut[i]), 0.0199f, 0.0201f);
        // Very short and very long ropes are clamped to 2 and 600 chords.
        Assert.Equal(3, Resample(Vector3.zero, new Vector3(0.01f, 0f, 0f)).Length);
        // 20 m at 0.02 m would be 1000 chords. Cut to 600, each chord is 1/30 m, and point 300
        // sits at the middle, 10 m.
        var longRope = Resample(Vector3.zero, new Vector3(20f, 0f, 0f));
        Assert.Equal(601, longRope.Length);
        Assert.True(Vector3.Distance(longRope[300], new Vector3(10f, 0f, 0f)) < 1e-3f);
    }

    [Fact]
    public void NeckRingFitsARoundTube()
    {
        // A body that is one tube of radius 0.2 along z, 1 m long, 0.8 m up.
        const float R = 0.2f;
        // A bare Character with one skinned mesh gives NeckRing a body to measure.
        var go = new GameObject("tube");
        var body = go.AddComponent<Character>();
        var skin = new GameObject("skin");
        skin.transform.SetParent(go.transform, false);
        var vertices = new System.Collections.Generic.List<Vector3>();
        var triangles = new System.Collections.Generic.List<int>();
        const int Sides = 24, Rings = 6;
        // Seven rings of 24 vertices each form circles of radius R round y 0.8, at z from −0.5 to
        // 0.5. With the object at (5, 0, 5), the tube runs along z from 4.5 to 5.5 through x 5.
        for (int r = 0; r <= Rings; r++)
            for (int s = 0; s < Sides; s++)
            {
                float angle = s * Mathf.PI * 2f / Sides;
                vertices.Add(new Vector3(Mathf.Cos(angle) * R, 0.8f + Mathf.Sin(angle) * R, r / (float)Rings - 0.5f));
            }
        for (int r = 0; r < Rings; r++)
            for (int s = 0; s < Sides; s++)
            {
                // j wraps from the ring's last vertex back to its first, closing each band. Two
                // triangles cover each quad between rings r and r + 1.
                int i = r * Sides + s, j = r * Sides + (s + 1) % Sides;
                triangles.AddRange(new[] { i, i + Sides, j, j, i + Sides, j + Sides });
            }
        var mesh = new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
        skin.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
        go.transform.position = new Vector3(5f, 0f, 5f);

        // The two points lie on the tube's axis, 0.3 m each side of its middle. The fit is taken
        // before the object is destroyed.
        var fit = NeckRing.Between(body, new Vector3(5f, 0.8f, 4.7f), new Vector3(5f, 0.8f, 5.3f), 48, 0f);
        UnityEngine.Object.Destroy(go);
        Assert.NotNull(fit);
        // Round must come within 3% under and 1% over the true girth 2πR, about 1.257 m.
        Assert.InRange(fit.Round, 2f * Mathf.PI * R * 0.97f, 2f * Mathf.PI * R * 1.01f);
        Assert.InRange(fit.Center.z, 4.69f, 5.31f);
        // The ring lies across the tube and on its skin all the way round.
        Assert.True(Mathf.Abs(Vector3.Dot(fit.U, Vector3.forward)) < 0.01f && Mathf.Abs(Vector3.Dot(fit.V, Vector3.forward)) < 0.01f);
        for (int i = 0; i < fit.Radii.Length; i++)
        {
            // Radii are sampled at the middles of equal angle steps. Each rebuilt point must sit
            // within 0.95R to 1.03R of the tube's axis.
            float angle = (i + 0.5f) * Mathf.PI * 2f / fit.Radii.Length;
            var p = fit.Center + (fit.U * Mathf.Cos(angle) + fit.V * Mathf.Sin(angle)) * fit.Radii[i];
            Assert.InRange(new Vector2(p.x - 5f, p.y - 0.8f).magnitude, R * 0.95f, R * 1.03f);
        }
    }
}
