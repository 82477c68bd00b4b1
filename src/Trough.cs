/*
 * Keeps a trough piece's food stock as one formatted string in the object's shared ZDO, and lets
 * players and animals use it. Clients only read that string; every change travels as an RPC to the
 * ZDO owner, which parses it, edits it and writes it back. Players add food from the hotbar and
 * take it all back with the alternate use, which the owner clears and returns to the requester.
 * Animals get single bait items dropped into the bowl. Each client polls the string and rebuilds
 * stripped-down food models, laid out the same way on every client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Random = UnityEngine.Random;

namespace EvlaLio;

public class Trough : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// ZDO key holding the stock in Stock.Format form; Read and Write are the only code using it.
    /// </summary>
    private const string FoodKey = "PotatoTrough.Food";
    /// <summary>
    /// Dispense and RPC_Feed stop once this many bait items lie in the bowl, as counted by
    /// BaitInBowl.
    /// </summary>
    private const int MaxBaitInBowl = 4;
    /// <summary>
    /// ShowFood uses one model per three items, rounded up and capped here: 10 items give 4 models,
    /// 70 give 20.
    /// </summary>
    private const int MaxFoodModels = 20;
    /// <summary>
    /// Seconds between dispenses, timed per machine through lastDispense; RPC_Feed on the owner
    /// does not check it.
    /// </summary>
    private const float DispenseDelay = 3f;

    internal const float Size = 1.21f;
    /// <summary>
    /// Local offset of the bowl floor; DropBait releases bait 0.12 above it.
    /// </summary>
    internal static readonly Vector3 BowlFloor = new Vector3(0f, 0.215f, 0f) * Size;
    private static readonly Vector3 BowlCenter = new Vector3(0f, 0.3f, 0f) * Size;
    /// <summary>
    /// Half extents of the overlap box; along the length that is 0.75 × 1.21 = 0.9075.
    /// </summary>
    private static readonly Vector3 BowlHalfSize = new Vector3(0.75f, 0.15f, 0.22f) * Size;

    /// <summary>
    /// Every trough whose Awake found a ZDO, removed again in OnDestroy.
    /// </summary>
    internal static readonly List<Trough> All = new();
    /// <summary>
    /// Mask for the "item" layer, looked up on the first BaitInBowl call; zero means not yet looked
    /// up.
    /// </summary>
    private static int itemMask;

    private ZNetView view;
    /// <summary>
    /// The raw stock string the current models were built from; starts null, so the first poll
    /// always builds.
    /// </summary>
    private string shown;
    private GameObject foodModels;
    private float nextCheck;
    /// <summary>
    /// Starts far in the past so the first Dispense is never held back by the delay.
    /// </summary>
    private float lastDispense = -100f;

    private bool Valid => view && view.IsValid();

    // Half the inner length and width of the bowl, where the food models are laid out
    private const float InnerHalfLength = 0.847f, InnerHalfWidth = 0.2299f;
    /// <summary>
    /// Local height of the bowl floor that models rest on.
    /// </summary>
    private const float FloorTop = 0.26862f;
    /// <summary>
    /// Highest a model may stand once shrunk to fit.
    /// </summary>
    private const float MaxFoodHeight = 0.242f;
    // How far a model sinks into the floor, as a share of its height
    private const float SinkIn = 0.35f;

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        // Without a ZDO the trough registers no RPCs and stays out of All; Valid keeps the other
        // members from using it.
        if (!view || view.GetZDO() == null) return;
        All.Add(this);
        view.Register<string, int>("PotatoTrough_Add", RPC_Add);
        view.Register("PotatoTrough_Take", RPC_Take);
        view.Register<string>("PotatoTrough_Give", RPC_Give);
        view.Register<string>("PotatoTrough_Feed", RPC_Feed);
        var wnt = GetComponent<WearNTear>();
        // Hooked here so the stock spills when the piece is broken.
        if (wnt) wnt.m_onDestroyed += OnDestroyed;
    }

    private void OnDestroy() => All.Remove(this);

    /// <summary>
    /// Without a valid view this parses an empty string rather than touching the ZDO.
    /// </summary>
    internal Stock Read() => Stock.Parse(Valid ? view.GetZDO().GetString(FoodKey) : "");

    /// <summary>
    /// Meant for the owner; every caller checks IsOwner first or is reached only on the owner.
    /// </summary>
    private void Write(Stock stock) => view.GetZDO().Set(FoodKey, stock.Format());

    // Polls the stock twice a second and rebuilds the food models when it changes.
    private void Update()
    {
        if (Time.time < nextCheck || !Valid) return;
        nextCheck = Time.time + 0.5f;
        // With the display option off, the stock reads as empty, so the models are removed on the
        // next poll and come back once it is turned on again.
        string now = Plugin.TroughShowFood.Value ? view.GetZDO().GetString(FoodKey) : "";
        if (now == shown) return;
        shown = now;
        ShowFood(Stock.Parse(now));
    }

    // Hoverable
    public float GetHoverOffset() => 0f;

    public string GetHoverName() => Localization.instance.Localize("$piece_potato_trough");

    public string GetHoverText()
    {
        if (!Valid) return "";
        // Without access, only the name and the no-access line are shown.
        if (!PrivateArea.CheckAccess(transform.position))
            return Localization.instance.Localize("$piece_potato_trough\n$piece_noaccess");
        var stock = Read();
        // Each entry reads as its count and display name, joined by commas.
        string contents = stock.Total == 0
            ? "Empty"
            : string.Join(", ", stock.Entries.Select(entry => entry.Value + " " + ItemName(entry.Key)).ToArray());
        string text = "$piece_potato_trough" + $" ({stock.Total}/{Plugin.TroughCapacity.Value})\n" + contents +
                      "\n[<color=yellow><b>1-8</b></color>] Add food from your hotbar";
        if (stock.Total > 0) text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Take the food back";
        return Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a plain alternate press acts; holds and normal presses fall through by returning
        // false.
        if (hold || !alt || !Valid) return false;
        // Returns true even when access is denied, so the interaction counts as handled.
        if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return true;
        // The take request goes to the owner, which answers the requesting player with RPC_Give.
        if (Read().Total > 0) view.InvokeRPC("PotatoTrough_Take");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!Valid || item == null) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return true;
        // Items without a drop prefab are refused too, since the stock is keyed by drop prefab
        // name.
        if (!item.m_dropPrefab || !Feeding.IsAnimalFood(item))
        {
            user.Message(MessageHud.MessageType.Center, "No animal eats that");
            return true;
        }

        return Add(user, item);
    }

    private bool Add(Humanoid user, ItemDrop.ItemData item)
    {
        // Room comes from this client's read: with capacity 50, 45 stored and a stack of 20, count
        // becomes 5 and 15 stay in the hand.
        int room = Plugin.TroughCapacity.Value - Read().Total;
        if (room <= 0)
        {
            user.Message(MessageHud.MessageType.Center, "The trough is full");
            return true;
        }

        // When the food does not all fit, we take what fits and leave the rest in the hand.
        int count = Math.Min(room, item.m_stack);
        string prefab = item.m_dropPrefab.name;
        string name = item.m_shared.m_name;
        // If the inventory refuses the removal, nothing is sent to the owner.
        if (!user.GetInventory().RemoveItem(item, count)) return true;
        view.InvokeRPC("PotatoTrough_Add", prefab, count);
        user.Message(MessageHud.MessageType.Center, $"$msg_added {name} x{count}");
        return true;
    }

    /// <summary>
    /// Display name of a stored prefab, falling back to the prefab name when ObjectDB cannot
    /// resolve it.
    /// </summary>
    private static string ItemName(string prefab)
    {
        var source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var item = source ? source.GetComponent<ItemDrop>() : null;
        return item ? item.m_itemData.m_shared.m_name : prefab;
    }

    // RPCs - executed where the zone's ZDO is owned

    private void RPC_Add(long sender, string prefab, int count)
    {
        // Non-positive counts and prefab names ObjectDB does not know are ignored.
        if (!Valid || !view.IsOwner() || count <= 0 || !ObjectDB.instance || !ObjectDB.instance.GetItemPrefab(prefab))
            return;
        var stock = Read();
        stock.Add(prefab, count);
        Write(stock);
    }

    private void RPC_Take(long sender)
    {
        if (!Valid || !view.IsOwner()) return;
        var stock = Read();
        if (stock.Total == 0) return;
        // The stock is cleared before the contents are sent, and the reply goes only to the
        // requesting peer.
        Write(new Stock());
        view.InvokeRPC(sender, "PotatoTrough_Give", stock.Format());
    }

    // Runs on the taking player's machine, which holds that player's inventory
    private void RPC_Give(long sender, string packed)
    {
        var player = Player.m_localPlayer;
        Vector3 dropAt = player ? player.transform.position + Vector3.up : transform.position + Vector3.up * 0.6f;
        foreach (var entry in Stock.Parse(packed).Entries)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(entry.Key) : null;
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!item) continue;
            int left = entry.Value;
            // Contents are split into stacks no larger than the item's maximum; Math.Max keeps the
            // loop ending when that is zero. For example, 45 with a maximum of 20 gives 20, 20 and
            // 5.
            int stack = Math.Max(1, item.m_itemData.m_shared.m_maxStackSize);
            while (left > 0)
            {
                int count = Math.Min(left, stack);
                left -= count;
                var inventory = player ? player.GetInventory() : null;
                // A stack that cannot go into the inventory is dropped one metre above the player,
                // or above the trough when there is no local player.
                if (inventory == null || !inventory.CanAddItem(prefab, count) || !inventory.AddItem(prefab, count))
                    ItemDrop.DropItem(Item(prefab, count), count, dropAt,
                        Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            }
        }

        if (player) player.Message(MessageHud.MessageType.Center, "You take the food back");
    }

    private static ItemDrop.ItemData Item(GameObject prefab, int count)
    {
        // A clone of the prefab's item data with the drop prefab and stack set, so DropItem spawns
        // the right item in the right amount.
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = count;
        return data;
    }

    // The trough breaking spills everything around its base
    private void OnDestroyed()
    {
        // Only the owner spills, so the items appear once; the stock is cleared before dropping.
        if (!Valid || !view.IsOwner()) return;
        var stock = Read();
        Write(new Stock());
        foreach (var entry in stock.Entries)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(entry.Key) : null;
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!item) continue;
            int left = entry.Value;
            int stack = Math.Max(1, item.m_itemData.m_shared.m_maxStackSize);
            while (left > 0)
            {
                int count = Math.Min(left, stack);
                left -= count;
                // Half a metre above the base, scattered within a 0.3 sphere.
                var at = transform.position + Vector3.up * 0.5f + Random.insideUnitSphere * 0.3f;
                ItemDrop.DropItem(Item(prefab, count), count, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            }
        }
    }

    // Baiting

    internal string FoodFor(MonsterAI animal) =>
        Read().Entries.Select(entry => entry.Key).FirstOrDefault(prefab => Feeding.CanEat(animal, prefab));

    // Drops one bait item into the bowl, at most once per delay and while the bowl is not full. The owner drops it
    // itself; anyone else asks the owner to.
    internal ItemDrop Dispense(string prefab)
    {
        // The delay is stamped before knowing whether the owner will drop anything. A non-owner
        // sends the request and gets null back.
        if (Time.time - lastDispense < DispenseDelay || BaitInBowl() >= MaxBaitInBowl) return null;
        lastDispense = Time.time;
        if (view.IsOwner()) return DropBait(prefab);
        view.InvokeRPC("PotatoTrough_Feed", prefab);
        return null;
    }

    private void RPC_Feed(long sender, string prefab)
    {
        // The owner counts the bowl again itself before dropping.
        if (Valid && view.IsOwner() && BaitInBowl() < MaxBaitInBowl) DropBait(prefab);
    }

    private ItemDrop DropBait(string prefab)
    {
        var source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        if (!source || !source.GetComponent<ItemDrop>()) return null;
        var stock = Read();
        // One item leaves the stock before it is spawned; null comes back if the prefab is unknown
        // or not in stock.
        if (!stock.Remove(prefab, 1)) return null;
        Write(stock);
        // Random spot on the bowl floor, ±0.45 × Size along the length and ±0.08 × Size across,
        // 0.12 up, turned into world space.
        var at = transform.TransformPoint(BowlFloor +
                                          new Vector3(Random.Range(-0.45f, 0.45f) * Size, 0.12f,
                                              Random.Range(-0.08f, 0.08f) * Size));
        var dropped = ItemDrop.DropItem(Item(source, 1), 1, at,
            Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        Feeding.MarkBait(dropped);
        return dropped;
    }

    // Counts the bait items lying in the box over the bowl
    private int BaitInBowl()
    {
        if (itemMask == 0) itemMask = LayerMask.GetMask("item");
        // A set, so an item whose rigidbody carries several colliders is counted once.
        var inside = new HashSet<ItemDrop>();
        foreach (var collider in Physics.OverlapBox(transform.TransformPoint(BowlCenter), BowlHalfSize,
                     transform.rotation, itemMask))
        {
            var item = collider.attachedRigidbody ? collider.attachedRigidbody.GetComponent<ItemDrop>() : null;
            if (item && Feeding.IsBait(item)) inside.Add(item);
        }

        return inside.Count;
    }

    // Food piles - decoration, rebuilt from the shared stock whenever it changes
    private void ShowFood(Stock stock)
    {
        if (foodModels) Destroy(foodModels);
        foodModels = null;
        int total = stock.Total;
        // Headless instances, and an empty or invalid trough, end with no models.
        if (total == 0 || GUIManager.IsHeadless() || !ObjectDB.instance || !Valid) return;
        foodModels = new GameObject("Food");
        foodModels.SetActive(false); // visible only once its positions below are all in place
        foodModels.transform.SetParent(transform, false);
        // At least one model when anything is stored.
        int count = Mathf.Clamp(Mathf.CeilToInt(total / 3f), 1, MaxFoodModels);
        int placed = 0;

        // Seeded from the trough's id, so every client lays out the same contents the same way
        var uid = view.GetZDO().m_uid;
        var random = new System.Random((int)(uid.ID * 31u) + uid.UserID.GetHashCode());
        var pool = new List<GameObject>();
        foreach (var entry in stock.Entries)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(entry.Key);
            if (!prefab) continue;
            // Each kind gets a share in proportion to its amount, at least one, until the pool is
            // full. With 4 models and amounts 7 and 3 of 10, the shares are 3 and 1. When there
            // are many kinds, later ones can be left out.
            int share = Mathf.Max(1, Mathf.RoundToInt(count * (float)entry.Value / total));
            for (int i = 0; i < share && pool.Count < count; i++) pool.Add(prefab);
        }

        // Fisher–Yates shuffle driven by the seeded generator, so the order matches on every
        // client.
        for (int i = pool.Count - 1; i > 0; i--)
        {
            int swap = random.Next(i + 1);
            (pool[i], pool[swap]) = (pool[swap], pool[i]);
        }

        for (; placed < pool.Count; placed++)
        {
            // The parent is inactive, so the copy's scripts have not woken by the time Strip
            // removes them.
            var copy = Instantiate(pool[placed], foodModels.transform, false);
            Looks.Restore(pool[placed], copy);
            Strip(copy);
            // Models spread evenly along the length, with ±0.06 jitter; three models aim at about
            // -0.6655, 0 and 0.6655.
            float want = pool.Count == 1
                ? 0f
                : Mathf.Lerp(-(0.55f * Size), +(0.55f * Size), (float)placed / (pool.Count - 1));
            Place(copy, want + (float)(random.NextDouble() - 0.5) * 0.12f, (float)random.NextDouble(), random);
        }

        foodModels.SetActive(true);
    }

    /// <summary>
    /// Rotates, shrinks and positions one model copy inside the bowl, aiming along the length at
    /// wantX and placing it across the width by sideways, a 0–1 share.
    /// </summary>
    private static void Place(GameObject copy, float wantX, float sideways, System.Random random)
    {
        var scale = copy.transform.localScale;
        // With no measurable mesh, the copy is only moved: x clamped, slightly above the floor,
        // centred across.
        if (!LocalBounds(copy, out var local))
        {
            copy.transform.localPosition = new Vector3(
                Mathf.Clamp(wantX, -(InnerHalfLength - 0.121f), InnerHalfLength - 0.121f),
                FloorTop + 0.03f, 0f);
            return;
        }

        var model = Vector3.Scale(local.size, scale);
        // Lie the model's longest axis along the trough and its shortest upright, turned either way with a little
        // jitter.
        var upright = new[] { Vector3.right, Vector3.up, Vector3.forward };
        int[] order = new[] { 0, 1, 2 }.OrderByDescending(axis => model[axis]).ToArray();
        // LookRotation takes the middle axis as forward and the shortest as up; its inverse turns
        // those onto z and y, leaving the longest on x, along the trough.
        var fix = Quaternion.Inverse(Quaternion.LookRotation(upright[order[1]], upright[order[2]]));
        var orientation = Quaternion.Euler(0f, random.Next(2) * 180f + (float)(random.NextDouble() - 0.5) * 24f,
            0f) * fix;

        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            var corner = new Vector3(
                (i & 1) == 0 ? local.min.x : local.max.x,
                (i & 2) == 0 ? local.min.y : local.max.y,
                (i & 4) == 0 ? local.min.z : local.max.z);
            // The eight scaled corners, rotated, give the box the model fills once it is turned.
            corners[i] = orientation * Vector3.Scale(corner, scale);
        }

        var low = corners.Aggregate(Vector3.Min);
        var high = corners.Aggregate(Vector3.Max);
        var extent = high - low;
        // Never enlarges; a turned extent of 2.0 along x gives 2 × 0.847 / 2 = 0.847.
        float shrink = Mathf.Min(new[]
        {
            1f,
            2f * InnerHalfLength / Mathf.Max(extent.x, 0.001f),
            2f * InnerHalfWidth / Mathf.Max(extent.z, 0.001f),
            MaxFoodHeight / Mathf.Max(extent.y, 0.001f)
        });
        // Scaling about the pivot scales the corner extremes by the same factor.
        low *= shrink;
        high *= shrink;

        // Keep the model inside the bowl: the range of positions where it touches neither end, and neither side.
        float minX = -InnerHalfLength - low.x;
        float maxX = InnerHalfLength - high.x;
        // When the model is longer than the bowl, the range is empty and the midpoint is used.
        float x = minX <= maxX
            ? Mathf.Clamp(wantX, minX, maxX)
            : (minX + maxX) / 2f;

        float minZ = -InnerHalfWidth - low.z;
        float maxZ = InnerHalfWidth - high.z;
        float z = minZ <= maxZ
            ? Mathf.Lerp(minZ, maxZ, sideways)
            : (minZ + maxZ) / 2f;

        copy.transform.localScale = scale * shrink;
        copy.transform.localRotation = orientation;
        // Sets the lowest point on the floor, then sinks the model by 35% of its height; a height
        // of 0.2 sinks 0.07.
        copy.transform.localPosition = new Vector3(x, FloorTop - low.y - (high.y - low.y) * SinkIn, z);
    }

    private static bool Shown(Transform part, Transform root)
    {
        // The root's own active flag is not checked, only the parts below it.
        for (; part && part != root; part = part.parent)
            if (!part.gameObject.activeSelf)
                return false;
        return true;
    }

    /// <summary>
    /// Bounds of the enabled, shown mesh renderers in the copy's own unscaled local space, which is
    /// why Place multiplies by localScale. Returns false when none counts.
    /// </summary>
    internal static bool LocalBounds(GameObject copy, out Bounds bounds)
    {
        bounds = new Bounds();
        bool first = false;
        var toThis = copy.transform.worldToLocalMatrix;
        foreach (var rend in copy.GetComponentsInChildren<Renderer>(true))
        {
            // Only renderers that are enabled and shown count
            if (!rend.enabled || !Shown(rend.transform, copy.transform)) continue;
            // Renderers other than skinned and plain mesh renderers are skipped.
            var mesh = rend is SkinnedMeshRenderer skinned ? skinned.sharedMesh :
                rend is MeshRenderer ? rend.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (!mesh) continue;
            var toLocal = toThis * rend.transform.localToWorldMatrix;
            var flat = mesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? flat.min.x : flat.max.x,
                    (i & 2) == 0 ? flat.min.y : flat.max.y, (i & 4) == 0 ? flat.min.z : flat.max.z);
                var point = toLocal.MultiplyPoint3x4(corner);
                if (!first)
                {
                    bounds = new Bounds(point, Vector3.zero);
                    first = true;
                }
                else
                    bounds.Encapsulate(point);
            }
        }

        return first;
    }

    // Leaves only the visuals of a model copy: particles are stopped and hidden; scripts, joints, colliders, bodies,
    // lights and audio sources are destroyed.
    internal static void Strip(GameObject copy)
    {
        // Particle systems are silenced and hidden rather than destroyed.
        foreach (var particle in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particle.main;
            main.playOnAwake = false;
            var emission = particle.emission;
            emission.enabled = false;
            var renderer = particle.GetComponent<ParticleSystemRenderer>();
            if (renderer) renderer.enabled = false;
        }

        // DestroyImmediate removes the components at once, before the parent is made active.
        foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(behaviour);
        foreach (var joint in copy.GetComponentsInChildren<Joint>(true)) DestroyImmediate(joint);
        foreach (var collider in copy.GetComponentsInChildren<Collider>(true)) DestroyImmediate(collider);
        foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(body);
        foreach (var light in copy.GetComponentsInChildren<Light>(true)) DestroyImmediate(light);
        foreach (var source in copy.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(source);
        // The whole copy moves to a non-solid layer
        int nonsolid = LayerMask.NameToLayer("piece_nonsolid");
        foreach (var transform in copy.GetComponentsInChildren<Transform>(true))
            transform.gameObject.layer = nonsolid;
    }
}
