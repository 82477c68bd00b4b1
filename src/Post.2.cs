using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace EvlaLio
{
    /// <summary>
    /// A hitching post: walk up with a tamed animal that follows you and [E] ties it. The animal's own AI
    /// does the holding: its patrol point is set beside the post, its wandering is kept inside the rope and
    /// targets beyond the rope are dropped. A woven rope is drawn from the post to the animal's neck.
    /// </summary>
    public class Post : MonoBehaviour, Hoverable, Interactable
    {
        public const float Size = 1f;

        private const string TiedUser = "PotatoPost.User";
        private const string TiedId = "PotatoPost.Id";

        private ZNetView view;
        private float nextScan;

        // The rope is a woven cord hung from the post to the animal.
        private const float RopeRadius = .028f;
        private const int Sides = 12;
        private const int Segments = 12;
        private const float Twist = .14f;
        // Distance between resampled points along the lead.
        private const float Spacing = .02f;
        // Points round the collar, and how far the collar is drawn towards the lead.
        private const int Bins = 48;
        private const float Pull = .045f;
        private static Material ropeLook;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            WearNTear wear = GetComponent<WearNTear>();
            if (wear) wear.m_onDestroyed += UntieAll;
        }

        private ZDOID Id => view && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;

        // Both parts of the post's id live in the animal's ZDO.
        internal static bool IsTiedTo(ZDO animal, ZDOID post)
        {
            return animal != null && !post.IsNone() && animal.GetLong(TiedUser, 0L) == post.UserID
                && animal.GetInt(TiedId, 0) == (int)post.ID;
        }

        internal static bool IsTied(ZDO animal)
        {
            return animal != null && animal.GetInt(TiedId, 0) != 0;
        }

        private List<Character> Tied()
        {
            ZDOID id = Id;
            return Character.GetAllCharacters().Where(c => c && c.IsTamed()
                && IsTiedTo(c.GetComponent<ZNetView>()?.GetZDO(), id)).ToList();
        }

        // Tamed animals following the user and close to them.
        private static List<Character> Following(Humanoid user)
        {
            return Character.GetAllCharacters().Where(c =>
            {
                if (!c || !c.IsTamed()) return false;
                MonsterAI ai = c.GetComponent<MonsterAI>();
                return ai != null && ai.GetFollowTarget() == user.gameObject
                    && Vector3.Distance(c.transform.position, user.transform.position) < FollowersWithin;
            }).ToList();
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$piece_potato_post");
        }

        public string GetHoverText()
        {
            if (!view || !view.IsValid()) return "";
            List<Character> tied = Tied();
            string text = "$piece_potato_post";
            if (tied.Count > 0)
            {
                text += "\n" + string.Join(", ", tied.Select(c => c.GetHoverName()).ToArray()) + " tied here";
            }
            Player player = Player.m_localPlayer;
            Character nearest = player ? Following(player).OrderBy(c =>
                Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault() : null;
            if (nearest && tied.Count < Plugin.PostAnimals.Value)
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] Tie " + nearest.GetHoverName();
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
            return Localization.instance.Localize(text);
        }

        // Tying and untying are sent to the animal's owner, who writes its ZDO.
        private const float FollowersWithin = 20f;
        private const float Beside = 1.5f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            if (!view || !view.IsValid() || !(user is Player player)) return false;
            if (alt)
            {
                List<Character> all = Tied();
                foreach (Character animal in all) Send(animal, "PotatoUntie", Id, player.GetZDOID());
                return all.Count > 0;
            }
            if (Tied().Count >= Plugin.PostAnimals.Value) return false;
            Character nearest = Following(player).OrderBy(c =>
                Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
            if (!nearest) return false;
            Send(nearest, "PotatoTie", Id, player.GetZDOID());
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private static void Send(Character animal, string rpc, ZDOID post, ZDOID player)
        {
            ZNetView nview = animal.GetComponent<ZNetView>();
            if (nview && nview.IsValid()) nview.InvokeRPC(rpc, post, player);
        }

        private void UntieAll()
        {
            foreach (Character animal in Tied()) Send(animal, "PotatoUntie", Id, ZDOID.None);
        }

        private void Update()
        {
            if (GUIManagerHeadless()) return;
            if (Time.time < nextScan) return;
            nextScan = Time.time + 0.5f;
            List<Character> tied = Tied();
            foreach (Character gone in ropes.Keys.Where(c => !c || !tied.Contains(c)).ToList())
            {
                Remove(ropes[gone]);
                ropes.Remove(gone);
            }
            foreach (Character animal in tied)
            {
                if (!ropes.TryGetValue(animal, out Rope rope))
                {
                    rope = MakeRope(animal);
                    ropes[animal] = rope;
                }
            }
        }

        private static void Remove(Rope rope)
        {
            if (rope == null) return;
            if (rope.Lead) Destroy(rope.Lead);
            if (rope.Collar) Destroy(rope.Collar);
            if (rope.Mesh) Destroy(rope.Mesh);
            if (rope.CollarMesh) Destroy(rope.CollarMesh);
        }

        private static Transform FindNeck(Character animal)
        {
            Transform head = Head(animal);
            return FindNeck(animal.transform, head, out _);
        }

        // The character's own head bone if it has one; otherwise the shortest-named bone called like a head
        // that isn't itself a mesh.
        private static Transform Head(Character animal)
        {
            return HeadBone(animal) ?? NamedHead(animal.transform);
        }

        private static Transform NamedHead(Transform root)
        {
            return root.GetComponentsInChildren<Transform>(true)
                .Where(b => b != root && b.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0
                    && !b.GetComponent<Renderer>())
                .OrderBy(b => b.name.Length).FirstOrDefault();
        }

        // The neck, and how it was found: a neck bone up the head's chain, the neck bone nearest the head,
        // the bone the head hangs from, or the head itself. ("lace" keeps necklaces out.)
        internal static Transform FindNeck(Transform root, Transform head, out string how)
        {
            bool Neckish(Transform b)
            {
                return b.name.IndexOf("neck", StringComparison.OrdinalIgnoreCase) >= 0
                    && b.name.IndexOf("lace", StringComparison.OrdinalIgnoreCase) < 0;
            }
            if (head)
            {
                for (Transform next = head.parent; next && next != root; next = next.parent)
                {
                    if (!Neckish(next)) continue;
                    how = "neck bone";
                    return next;
                }
            }
            List<Transform> necks = root.GetComponentsInChildren<Transform>(true).Where(Neckish).ToList();
            if (necks.Count > 0)
            {
                how = "neck bone (off the head's chain)";
                return head ? necks.OrderBy(b => (b.position - head.position).sqrMagnitude).First() : necks[0];
            }
            if (head && head.parent && head.parent != root)
            {
                how = "the bone the head hangs from";
                return head.parent;
            }
            how = head ? "the head (no neck)" : "no head bone: rope ties to the body";
            return head;
        }

        // The lead and its collar. The collar is measured round the neck, or round the body for the
        // waisted kinds; without an outline a plain ring sized from the animal is used.
        private Rope MakeRope(Character animal)
        {
            Rope rope = new Rope();
            rope.Mesh = new Mesh { name = "potato_post_rope" };
            rope.Mesh.MarkDynamic();
            rope.Lead = Holder("PotatoPostRope", rope.Mesh);
            Transform headT = Head(animal);
            rope.Neck = FindNeck(animal.transform, headT, out _);
            NeckData.Save(animal, headT, rope.Neck);
            if (!rope.Neck) return rope;
            Transform neck = rope.Neck;
            Transform head = headT && headT != rope.Neck ? headT : null;
            string basis = "neck";
            // Waisted kinds wear the collar round the body, measured between the bones two and three up
            // from the head.
            if (headT && Waist(animal) && headT.parent && headT.parent.parent && headT.parent.parent.parent)
            {
                neck = headT.parent.parent.parent;
                head = headT.parent.parent;
                basis = "waist";
            }
            NeckRing.Fit ring = null;
            bool rest = false;
            if (head)
            {
                try
                {
                    ring = NeckRing.Rest(animal, neck, head, Bins, 0.0224f);
                    rest = ring != null;
                    ring = ring ?? NeckRing.Between(animal, neck.position, head.position, Bins, 0.0224f, -1);
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning($"Hitching post: couldn't measure {animal.name}: {error.GetBaseException().Message}");
                }
            }
            if (ring != null && rest)
            {
                // Measured in the rest pose: the ring is already in the bone's own space.
                rope.Neck = neck;
                rope.Radii = ring.Radii;
                rope.LocalCenter = ring.Center;
                rope.LocalA = ring.A;
                rope.LocalC = ring.C;
                Plugin.Log.LogDebug($"Hitching post: {Utils.GetPrefabName(animal.gameObject)} {basis} ring "
                    + $"{ring.Round + 2f * Mathf.PI * 0.0224f:0.00} m round, {ring.At:0.00} of the way from {neck.name} to {head.name} (rest pose).");
                rope.CollarMesh = new Mesh { name = "potato_post_collar" };
                rope.CollarMesh.MarkDynamic();
                rope.Collar = Holder("PotatoPostCollar", rope.CollarMesh);
                return rope;
            }
            Vector3 sitsAt;
            Vector3 across;
            Vector3 through;
            if (ring != null)
            {
                sitsAt = ring.Center;
                across = ring.A;
                through = ring.C;
                rope.Radii = ring.Radii;
                // Past the middle, the ring rides the head end of that bone; short of it, the neck.
                rope.Neck = ring.At < .5f ? neck : head;
                Plugin.Log.LogDebug($"Hitching post: {Utils.GetPrefabName(animal.gameObject)} {basis} ring "
                    + $"{ring.Round + 2f * Mathf.PI * 0.0224f:0.00} m round, {ring.At:0.00} of the way from {neck.name} to {head.name}.");
            }
            else
            {
                sitsAt = rope.Neck.position;
                Vector3 ahead = head ? head.position - neck.position : animal.transform.forward;
                if (ahead.sqrMagnitude < .0001f) ahead = animal.transform.forward;
                ahead.Normalize();
                across = Vector3.Cross(ahead, animal.transform.up);
                if (across.sqrMagnitude < .0001f) across = Vector3.Cross(ahead, Vector3.right);
                across.Normalize();
                through = Vector3.Cross(ahead, across).normalized;
                rope.Radii = Enumerable.Repeat(Mathf.Clamp(animal.GetRadius() * .26f, .08f, .38f), Bins).ToArray();
                Plugin.Log.LogDebug($"Hitching post: {Utils.GetPrefabName(animal.gameObject)} no outline found round the {basis}, plain ring.");
            }
            rope.LocalCenter = rope.Neck.InverseTransformPoint(sitsAt);
            rope.LocalA = rope.Neck.InverseTransformDirection(across);
            rope.LocalC = rope.Neck.InverseTransformDirection(through);
            rope.CollarMesh = new Mesh { name = "potato_post_collar" };
            rope.CollarMesh.MarkDynamic();
            rope.Collar = Holder("PotatoPostCollar", rope.CollarMesh);
            return rope;
        }

        private GameObject Holder(string name, Mesh mesh)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(transform, false);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            holder.AddComponent<MeshRenderer>().sharedMaterial = RopeLook();
            return holder;
        }

        // Whether the animal's prefab is one of the kinds collared round the body.
        private static bool Waist(Character animal)
        {
            string prefab = Utils.GetPrefabName(animal.gameObject);
            return Waisted.Any(name => prefab.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        }

        private void LateUpdate()
        {
            foreach (KeyValuePair<Character, Rope> entry in ropes)
            {
                Character animal = entry.Key;
                Rope rope = entry.Value;
                if (!animal || rope?.Mesh == null) continue;
                // The ring rides the bone, so the lead is measured from where it is now, and from the
                // post's ring nearest to it.
                Vector3 followed = rope.Neck ? rope.Neck.TransformPoint(rope.LocalCenter)
                    : animal.GetCenterPoint() + Vector3.up * (animal.GetRadius() * 0.4f);
                Vector3 nearest = Rings.Select(r => transform.TransformPoint(r * Size)).OrderBy(r => (r - followed).sqrMagnitude).First();
                // The collar is drawn out towards the lead, and the lead hooks on at its furthest point.
                Vector3 end = followed;
                if (rope.Neck && rope.CollarMesh != null)
                {
                    Vector3 ahead = rope.Neck.TransformDirection(rope.LocalA).normalized;
                    Vector3 through = rope.Neck.TransformDirection(rope.LocalC).normalized;
                    Vector3 outward = Vector3.Cross(ahead, through);
                    Vector3 towards = Vector3.ProjectOnPlane(nearest - followed, outward);
                    Vector3 away = towards.sqrMagnitude > .0001f ? towards.normalized : ahead;
                    Vector3[] loop = new Vector3[Bins + 1];
                    float high = -2;
                    for (int i = 0; i <= Bins; i++)
                    {
                        float angle = ((i % Bins) + .5f) * 2 * (float)Math.PI / Bins;
                        Vector3 side = ahead * (float)Math.Cos(angle) + through * (float)Math.Sin(angle);
                        float claim = Vector3.Dot(side, away);
                        float faces = Mathf.Max(0, claim);
                        loop[i] = followed + side * (rope.Radii[i % Bins] + Pull * faces * faces * faces * faces * faces * faces);
                        if (claim > high) { high = claim; end = loop[i]; }
                    }
                    Tube(rope.CollarMesh, loop, rope.Collar.transform);
                }
                // The sag grows with the slack left in the rope, up to a cap.
                float drop = Vector3.Distance(nearest, end);
                float slack = Mathf.Clamp(Plugin.PostRope.Value - drop, 0f, 1.2f) * 0.5f + 0.05f;
                Vector3[] points = new Vector3[Segments + 1];
                for (int i = 0; i <= Segments; i++)
                {
                    float t = i / (float)Segments;
                    points[i] = Vector3.Lerp(nearest, end, t) + Vector3.down * (slack * 4f * t * (1f - t));
                }
                Tube(rope.Mesh, Resample(points), rope.Lead.transform);
            }
        }

        private void OnDestroy()
        {
            foreach (Rope rope in ropes.Values) Remove(rope);
            ropes.Clear();
        }

        private static Vector3[] Resample(Vector3[] points)
        {
            float length = 0f;
            for (int i = 1; i < points.Length; i++) length += Vector3.Distance(points[i - 1], points[i]);
            int count = Mathf.Clamp(Mathf.CeilToInt(length / Spacing), 2, 600) + 1;
            Vector3[] result = new Vector3[count];
            int seg = 1;
            float walked = 0f;
            float segmentLength = Vector3.Distance(points[0], points[1]);
            for (int i = 0; i < count; i++)
            {
                float distance = length * i / (count - 1);
                while (seg < points.Length - 1 && distance > walked + segmentLength)
                {
                    walked += segmentLength;
                    seg++;
                    segmentLength = Vector3.Distance(points[seg - 1], points[seg]);
                }
                result[i] = Vector3.Lerp(points[seg - 1], points[seg],
                    segmentLength > 0f ? Mathf.Clamp01((distance - walked) / segmentLength) : 0f);
            }
            return result;
        }

        // A twisted tube along the points, in the holder's space.
        private static void Tube(Mesh mesh, Vector3[] points, Transform holder)
        {
            int count = points.Length;
            Vector3[] vertices = new Vector3[count * (Sides + 1)];
            Vector3[] normals = new Vector3[vertices.Length];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[(count - 1) * Sides * 6];
            float walked = 0f;
            for (int p = 0; p < count; p++)
            {
                Vector3 direction = (p < count - 1 ? points[p + 1] - points[p] : points[p] - points[p - 1]).normalized;
                if (p > 0) walked += Vector3.Distance(points[p], points[p - 1]);
                Vector3 along = direction;
                Vector3 reference = Mathf.Abs(Vector3.Dot(along, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up;
                Vector3 across = Vector3.Cross(along, reference).normalized;
                Vector3 through = Vector3.Cross(direction, across);
                for (int i = 0; i <= Sides; i++)
                {
                    float angle = i * (float)Math.PI * 2f / Sides;
                    Vector3 normal = across * Mathf.Cos(angle) + through * Mathf.Sin(angle);
                    int index = p * (Sides + 1) + i;
                    float spiral = 3f * i / Sides - walked / Twist;
                    float girth = 0.84f + 0.16f * Mathf.Cos(spiral * (float)Math.PI * 2f);
                    vertices[index] = holder.InverseTransformPoint(points[p] + normal * (RopeRadius * girth));
                    normals[index] = holder.InverseTransformDirection(normal);
                    uvs[index] = new Vector2(i / (float)Sides, walked / Twist);
                }
            }
            int t = 0;
            for (int p = 0; p < count - 1; p++)
            {
                for (int i = 0; i < Sides; i++)
                {
                    int index = p * (Sides + 1) + i;
                    int next = index + 1;
                    int below = index + Sides + 1;
                    int belowNext = below + 1;
                    triangles[t++] = index;
                    triangles[t++] = below;
                    triangles[t++] = next;
                    triangles[t++] = next;
                    triangles[t++] = below;
                    triangles[t++] = belowNext;
                }
            }
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
        }

        private static Material RopeLook()
        {
            if (ropeLook) return ropeLook;
            Material stone = PrefabManager.Cache.GetPrefab<Material>("ironchest");
            ropeLook = stone ? new Material(stone) : new Material(Shader.Find("Standard"));
            ropeLook.name = "potato_post_rope";
            // Woven hemp: slanted strand bands with bright tops and dark troughs, so it reads as a rope.
            const int Width = 12, Length = 12;
            Texture2D weave = new Texture2D(Width, Length, TextureFormat.RGBA32, false);
            weave.filterMode = FilterMode.Point;
            weave.wrapMode = TextureWrapMode.Repeat;
            weave.name = "potato_rope_d";
            Color hemp = new Color(.82f, .70f, .48f), top = new Color(.66f, .54f, .35f), shadow = new Color(.36f, .27f, .17f);
            for (int along = 0; along < Length; along++)
            {
                for (int round = 0; round < Width; round++)
                {
                    // Three strands round the rope, slanting as they run along it.
                    float wrapped = 3f * (round + .5f) / Width - (along + .5f) / Length;
                    float strand = wrapped - Mathf.Floor(wrapped);
                    // Trough, then edge, then the strand itself.
                    Color pixel = strand < .12f || strand > .9f ? shadow
                        : strand < .3f || strand > .75f ? top : hemp;
                    // Fibre flecks, so it isn't a flat tan sleeve.
                    if (pixel == hemp && (round * 7 + along * 3) % 5 == 0) pixel = Color.Lerp(hemp, Color.white, .25f);
                    weave.SetPixel(round, along, pixel);
                }
            }
            weave.Apply();
            ropeLook.SetTexture("_MainTex", weave);
            if (ropeLook.HasProperty("_Color")) ropeLook.SetColor("_Color", Color.white);
            // Metal off, and no bump map from the chest.
            Texture2D flat = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            flat.SetPixel(0, 0, new Color(0f, 0f, 0f, 0f));
            flat.Apply();
            if (ropeLook.HasProperty("_MetallicTex")) ropeLook.SetTexture("_MetallicTex", flat);
            if (ropeLook.HasProperty("_MetallicGlossMap")) ropeLook.SetTexture("_MetallicGlossMap", flat);
            if (ropeLook.HasProperty("_BumpMap")) ropeLook.SetTexture("_BumpMap", null);
            if (ropeLook.HasProperty("_Metallic")) ropeLook.SetFloat("_Metallic", 0f);
            return ropeLook;
        }

        private static bool GUIManagerHeadless()
        {
            return GUIManager.IsHeadless();
        }

        // On the animal's owner: record the post, stop following and patrol a spot beside the post.
        private static void Tie(Tameable tame, ZNetView nview, ZDOID post, ZDOID player)
        {
            if (!nview.IsOwner() || post.IsNone()) return;
            MonsterAI ai = tame.GetComponent<MonsterAI>();
            GameObject postObject = ZNetScene.instance.FindInstance(post);
            if (!ai || !postObject) return;
            ZDO zdo = nview.GetZDO();
            zdo.Set(TiedUser, post.UserID);
            zdo.Set(TiedId, (int)post.ID);
            ai.SetFollowTarget(null);
            zdo.Set(ZDOVars.s_follow, "");
            Vector3 away = tame.transform.position - postObject.transform.position;
            away.y = 0f;
            if (away.sqrMagnitude < .01f) away = postObject.transform.forward;
            zdo.Set(ZDOVars.s_patrolPoint, postObject.transform.position + away.normalized * Beside);
            zdo.Set(ZDOVars.s_patrol, true);
            Player tier = ZNetScene.instance.FindInstance(player)?.GetComponent<Player>();
            if (tier == Player.m_localPlayer && tier)
            {
                tier.Message(MessageHud.MessageType.Center, tame.GetHoverName() + " is tied");
            }
        }

        // On the animal's owner: clear the tie, then follow the player who untied it, or patrol where it stands.
        private static void Untie(Tameable tame, ZNetView nview, ZDOID post, ZDOID player)
        {
            ZDO zdo = nview.GetZDO();
            if (!nview.IsOwner() || !IsTiedTo(zdo, post)) return;
            zdo.Set(TiedUser, 0L);
            zdo.Set(TiedId, 0);
            MonsterAI ai = tame.GetComponent<MonsterAI>();
            Player leader = player.IsNone() ? null : ZNetScene.instance.FindInstance(player)?.GetComponent<Player>();
            if (ai && leader)
            {
                ai.ResetPatrolPoint();
                ai.SetFollowTarget(leader.gameObject);
                zdo.Set(ZDOVars.s_follow, leader.GetPlayerName());
                return;
            }
            if (ai) ai.SetPatrolPoint();
        }

        private static bool TiedPoint(BaseAI ai, out Vector3 point)
        {
            point = Vector3.zero;
            ZDO zdo = AiView(ai)?.GetZDO();
            if (!IsTied(zdo)) return false;
            point = zdo.GetVec3(ZDOVars.s_patrolPoint, ai.transform.position);
            return true;
        }

        private readonly Dictionary<Character, Rope> ropes = new Dictionary<Character, Rope>();

        // Where the leads hang from, in the post's space.
        private static readonly Vector3[] Rings = { new Vector3(.28f, 1.55f, 0f), new Vector3(-.28f, 1.55f, 0f) };
        private static readonly AccessTools.FieldRef<Character, Transform> HeadBone = AccessTools.FieldRefAccess<Character, Transform>("m_head");
        // Prefabs collared round the body rather than the neck.
        private static readonly string[] Waisted = { "Greydwarf", "Greyling" };

        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> AiView = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> Static = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
            AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));

        private sealed class Rope
        {
            public GameObject Lead;
            public GameObject Collar;
            public Mesh Mesh;
            public Mesh CollarMesh;
            public Transform Neck;
            public Vector3 LocalCenter;
            public Vector3 LocalA;
            public Vector3 LocalC;
            public float[] Radii;
        }

        [HarmonyPatch(typeof(Tameable), "Awake")]
        private static class Rpcs
        {
            private static void Postfix(Tameable __instance)
            {
                ZNetView nview = __instance.GetComponent<ZNetView>();
                // No ZDO yet: nothing to register on.
                if (!nview || nview.GetZDO() == null) return;
                Tameable tame = __instance;
                nview.Register<ZDOID, ZDOID>("PotatoTie", (sender, post, player) => Tie(tame, nview, post, player));
                nview.Register<ZDOID, ZDOID>("PotatoUntie", (sender, post, player) => Untie(tame, nview, post, player));
            }
        }

        // A tied animal wanders no further than half the rope, and walks back when it is past the rope.
        [HarmonyPatch(typeof(BaseAI), "RandomMovement")]
        private static class ShortRope
        {
            private static bool Prefix(BaseAI __instance, float dt, Vector3 centerPoint, out float __state)
            {
                __state = -1;
                if (!TiedPoint(__instance, out Vector3 point)) return true;
                if (Utils.DistanceXZ(centerPoint, point) < .5f
                    && Utils.DistanceXZ(__instance.transform.position, point) > Plugin.PostRope.Value)
                {
                    MoveTo(__instance, dt, point, Plugin.PostRope.Value * .25f, false);
                    return false;
                }
                __state = __instance.m_randomMoveRange;
                __instance.m_randomMoveRange = Mathf.Min(__instance.m_randomMoveRange, Plugin.PostRope.Value * .5f);
                return true;
            }

            private static void Finalizer(BaseAI __instance, float __state)
            {
                if (__state >= 0) __instance.m_randomMoveRange = __state;
            }
        }

        // A tied animal drops targets that are out of the rope's reach.
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class RopeHoldsInFights
        {
            // Some reach past the rope itself.
            private const float Swing = 3f;

            private static readonly AccessTools.FieldRef<MonsterAI, Character> Target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

            private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
            {
                if (!TiedPoint(__instance, out Vector3 point)) return;
                float reach = Plugin.PostRope.Value + Swing;
                Character foe = Target(__instance);
                if (foe && Utils.DistanceXZ(foe.transform.position, point) > reach)
                {
                    Target(__instance) = null;
                    canHearTarget = canSeeTarget = false;
                }
                StaticTarget holding = Static(__instance);
                if (holding && Utils.DistanceXZ(holding.transform.position, point) > reach)
                {
                    Static(__instance) = null;
                }
            }
        }

        // Commanding a tied animal also unties it, on the owner.
        [HarmonyPatch(typeof(Tameable), "RPC_Command")]
        private static class CommandUnties
        {
            private static readonly AccessTools.FieldRef<Tameable, ZNetView> View = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");

            private static void Prefix(Tameable __instance)
            {
                ZDO zdo = View(__instance)?.GetZDO();
                if (zdo == null || !View(__instance).IsOwner() || !IsTied(zdo)) return;
                zdo.Set(TiedUser, 0L);
                zdo.Set(TiedId, 0);
            }
        }
    }
}
