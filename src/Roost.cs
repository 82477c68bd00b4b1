using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace EvlaLio
{
    // A roost piece keeps eggs. Every few seconds its owner gathers loose eggs that are not
    // warming yet from nearby, up to the configured capacity. While the roost stands in the
    // warmth of a fire it hatches the kept eggs one at a time, until the configured flock size
    // is reached. The eggs are kept in the piece's ZDO as "key:count;key:count", with the key
    // "prefab@quality", and are shown as small models in the roost's three cubbies. Taking
    // the eggs or destroying the piece hands them out again.
    public class Roost : MonoBehaviour, Hoverable, Interactable
    {
        private const string EggsKey = "PotatoRoost.Eggs";
        private const string OffKey = "PotatoRoost.Off";
        private const string WarmKey = "PotatoRoost.Warming";
        private const float GatherEvery = 3f;
        internal const float Size = 1.3f;
        private const float CubbyFloor = 0.25f;    // height of the inside floor, in units of Size
        private const float CubbyZ = 0.05f;        // the back-to-front centre of the floor, in units of Size
        private const int MaxShownPerCubby = 4;    // visible eggs; the count comes from the stock
        private const float EggLength = 0.12f;     // the egg is shown at a fixed, small size

        // Seconds between the warming starts of eggs that are queued to hatch.
        private const float Stagger = 300f;

        // The offsets of the four eggs in a cubby, scaled by the egg's size: to the left,
        // to the right, front and back of the cubby centre.
        private static readonly Vector3[] Clutch = new[]
        {
            new Vector3(-0.5f, 0f, 0f),
            new Vector3( 0.5f, 0f, 0f),
            new Vector3( 0f, 0f,  0.85f),
            new Vector3( 0f, 0f, -0.85f),
        };

        // The three cubby centres, in units of Size: left, middle, right.
        private static readonly float[] CubbyX = { -0.466f, -0.017f, 0.447f };

        private static bool eggSizeLogged;

        // The mask of the "item" layer, looked up once.
        private static int itemMask;

        private ZNetView view;
        private string shown;              // the egg list currently displayed, "" when none
        private GameObject eggModels;      // the egg models, a child of the roost
        private float nextCheck;           // when the egg list is next compared with the shown one
        private float nextGather;          // when the roost next gathers and hatches

        private bool Valid => view && view.IsValid();

        private bool Gathering => Valid && !view.GetZDO().GetBool(OffKey, false);

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            if (!view || view.GetZDO() == null)
            {
                return;
            }

            view.Register("PotatoRoost_Toggle", RPC_Toggle);
            view.Register("PotatoRoost_Take", RPC_Take);
            view.Register<string>("PotatoRoost_Give", RPC_Give);

            WearNTear wear = GetComponent<WearNTear>();
            if (wear)
            {
                wear.m_onDestroyed += OnDestroyed;
            }

            nextGather = Time.time + UnityEngine.Random.Range(0f, GatherEvery);
        }

        private Stock Read() => Stock.Parse(Valid ? view.GetZDO().GetString(EggsKey, "") : "");
        private void Write(Stock stock) => view.GetZDO().Set(EggsKey, stock.Format());

        private void Update()
        {
            if (!Valid)
            {
                return;
            }

            if (Time.time >= nextGather)
            {
                nextGather = Time.time + GatherEvery;
                if (view.IsOwner())
                {
                    if (Gathering)
                    {
                        Gather();
                    }
                    Hatch();
                }
            }

            if (Time.time < nextCheck)
            {
                return;
            }
            nextCheck = Time.time + 0.5f;

            string entries = view.GetZDO().GetString(EggsKey, "");
            if (entries == shown)
            {
                return;
            }
            shown = entries;
            ShowEggs(Stock.Parse(entries));
        }

        // --- gathering ---

        // Takes loose eggs within reach that are not warming yet, as far as there is room.
        // An egg owned by another peer is asked for and taken on a later round.
        private void Gather()
        {
            Stock stock = Read();
            int room = Plugin.RoostCapacity.Value - stock.Total;
            if (room <= 0)
            {
                return;
            }
            if (itemMask == 0)
            {
                itemMask = LayerMask.GetMask("item");
            }

            bool changed = false;
            var seen = new HashSet<ItemDrop>();
            foreach (Collider collider in Physics.OverlapSphere(transform.position, Plugin.RoostReach.Value, itemMask))
            {
                ItemDrop drop = collider.attachedRigidbody ? collider.attachedRigidbody.GetComponent<ItemDrop>() : null;
                if (!drop || !seen.Add(drop) || !drop.GetComponent<EggGrow>())
                {
                    continue;
                }
                ZNetView eggView = drop.GetComponent<ZNetView>();
                if (!eggView || !eggView.IsValid() || eggView.GetZDO().GetFloat(ZDOVars.s_growStart, 0f) > 0f)
                {
                    continue;
                }
                if (!eggView.IsOwner())
                {
                    drop.RequestOwn();
                    continue;
                }

                int stack = drop.m_itemData.m_stack;
                int taken = Math.Min(stack, room);
                stock.Add(Key(drop.gameObject, drop.m_itemData.m_quality), taken);
                room -= taken;
                changed = true;
                if (taken >= stack)
                {
                    eggView.Destroy();
                }
                else
                {
                    drop.SetStack(stack - taken);
                }
                if (room <= 0)
                {
                    break;
                }
            }

            if (changed)
            {
                Write(stock);
            }
        }

        private static string Key(GameObject prefab, int quality) => Utils.GetPrefabName(prefab) + "@" + Math.Max(1, quality);

        private static bool Split(string key, out string prefab, out int quality)
        {
            int at = key.LastIndexOf('@');
            prefab = at > 0 ? key.Substring(0, at) : key;
            quality = at > 0 && int.TryParse(key.Substring(at + 1), out int parsed) ? Math.Max(1, parsed) : 1;
            return prefab.Length > 0;
        }

        // --- hatching ---

        // While the roost is warm, keeps one warming start per egg that may still hatch
        // (the flock size minus the hatchlings around, at most the eggs kept) and hatches
        // the first egg once its grow time has passed since the oldest start.
        private void Hatch()
        {
            ZDO zdo = view.GetZDO();
            Stock stock = Read();
            EggGrow egg = NextEgg(stock, out string key, out int quality);
            int wanted = egg && Plugin.RoostFlock.Value > 0 &&
                         EffectArea.IsPointInsideArea(transform.position + Vector3.up * 0.4f, EffectArea.Type.Heat, 0.5f)
                ? Mathf.Min(Plugin.RoostFlock.Value - Flock(egg), Hatchable(stock))
                : 0;
            List<float> starts = Starts();
            int before = starts.Count;
            if (wanted <= 0)
            {
                if (before > 0)
                {
                    zdo.Set(WarmKey, "");
                }
                return;
            }

            float now = (float)ZNet.instance.GetTimeSeconds();
            if (before > 0 && now - starts[0] >= egg.m_growTime)
            {
                starts.RemoveAt(0);
                zdo.Set(WarmKey, Join(starts));
                if (!stock.Remove(key, 1))
                {
                    return;
                }
                Write(stock);
                Vector3 at = transform.TransformPoint(new Vector3(0f, 0f, 0.9f) * Size);
                Character chick = Instantiate(egg.m_grownPrefab, at, transform.rotation).GetComponent<Character>();
                egg.m_hatchEffect.Create(at, transform.rotation);
                if (chick)
                {
                    chick.SetTamed(egg.m_tamed);
                    chick.SetLevel(quality);
                }
                return;
            }

            while (starts.Count > wanted)
            {
                starts.RemoveAt(starts.Count - 1);
            }
            while (starts.Count < wanted)
            {
                starts.Add(starts.Count == 0 ? now : Mathf.Max(now, starts[starts.Count - 1] + Stagger));
            }
            if (starts.Count != before)
            {
                zdo.Set(WarmKey, Join(starts));
            }
        }

        private List<float> Starts()
        {
            var starts = new List<float>();
            foreach (string part in view.GetZDO().GetString(WarmKey, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out float start))
                {
                    starts.Add(start);
                }
            }
            return starts;
        }

        private static string Join(List<float> starts) =>
            string.Join(";", starts.Select(start => start.ToString("R", CultureInfo.InvariantCulture)));

        // Shows the kept eggs as stripped item models, up to four in each cubby. The layout
        // is seeded by the roost's id, so every client lays the eggs out alike.
        private void ShowEggs(Stock stock)
        {
            if (eggModels)
            {
                Destroy(eggModels);
            }
            eggModels = null;
            if (stock.Total == 0 || Jotunn.Managers.GUIManager.IsHeadless() || !ObjectDB.instance)
            {
                return;
            }

            eggModels = new GameObject("Eggs");
            eggModels.SetActive(false);
            eggModels.transform.SetParent(transform, false);
            ZDOID self = view.GetZDO().m_uid;
            float heading = 0f;
            System.Random random = new System.Random((int)(self.ID * 31u) + self.UserID.GetHashCode());
            var laid = stock.Entries.SelectMany(entry => Enumerable.Repeat(entry.Key, entry.Value)).Take(CubbyX.Length * MaxShownPerCubby).ToList();
            for (int i = 0; i < laid.Count; i++)
            {
                if (!Split(laid[i], out string prefab, out int quality))
                {
                    continue;
                }
                GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
                if (!item)
                {
                    continue;
                }
                GameObject shown = Instantiate(item, eggModels.transform, false);
                Looks.Restore(item, shown);
                Trough.Strip(shown);
                int cubby = i / MaxShownPerCubby;
                int slot = i % MaxShownPerCubby;

                Quaternion stand = Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f) * Quaternion.Euler(90f, 0f, 0f);
                shown.transform.localRotation = stand;
                float sink = 0f; float eggSize = 0.096f;
                if (Trough.LocalBounds(shown, out Bounds bounds))
                {
                    Vector3 size = Vector3.Scale(bounds.size, shown.transform.localScale);
                    float length = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                    float width = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
                    if (length > 0.001f)
                    {
                        float scale = EggLength / length;
                        shown.transform.localScale *= scale;
                        eggSize = (length + width) / 2f * scale;
                        if (!eggSizeLogged)
                        {
                            eggSizeLogged = true;
                            Plugin.Log.LogInfo($"Roost: {prefab} model is {length:0.###} m long, shown at {EggLength} m.");
                        }
                    }
                    Vector3 scaled = shown.transform.localScale;

                    // The lowest corner of the turned and scaled bounds, so the egg rests on the floor.
                    sink = Enumerable.Range(0, 8).Select(k => (stand * Vector3.Scale(new Vector3(
                        (k & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (k & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (k & 4) == 0 ? bounds.min.z : bounds.max.z), scaled)).y).Min();
                }
                if (slot == 0)
                {
                    heading = (float)random.NextDouble() * 360f; // a fresh cluster
                }
                Vector3 lay = Quaternion.Euler(0f, heading, 0f) * (Clutch[slot] * eggSize * 0.9f);
                float jitter = eggSize * 0.08f;
                float x = (CubbyX[cubby] * Size) + lay.x + (float)(random.NextDouble() - 0.5) * jitter;
                float z = (CubbyZ * Size + lay.z) + (float)(random.NextDouble() - 0.5) * jitter;
                shown.transform.localPosition = new Vector3(x, CubbyFloor * Size - sink, z);
            }
            eggModels.SetActive(true);
        }

        private static string ItemName(string prefab)
        {
            GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            return drop ? drop.m_itemData.m_shared.m_name : prefab;
        }

        /// <summary>
        /// Counts the kept eggs that hatch into something.
        /// </summary>
        private static int Hatchable(Stock stock)
        {
            int count = 0;
            foreach (KeyValuePair<string, int> entry in stock.Entries)
            {
                if (!Split(entry.Key, out string prefab, out _))
                {
                    continue;
                }
                GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                EggGrow egg = item ? item.GetComponent<EggGrow>() : null;
                if (egg && egg.m_grownPrefab)
                {
                    count += entry.Value;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the first kept egg that hatches into something, with its entry and quality, or null when there is none.
        /// </summary>
        private static EggGrow NextEgg(Stock stock, out string key, out int quality)
        {
            key = null;
            quality = 1;
            foreach (KeyValuePair<string, int> entry in stock.Entries)
            {
                if (!Split(entry.Key, out string prefab, out int peak))
                {
                    continue;
                }
                GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                EggGrow egg = item ? item.GetComponent<EggGrow>() : null;
                if (egg && egg.m_grownPrefab)
                {
                    key = entry.Key;
                    quality = peak;
                    return egg;
                }
            }
            return null;
        }

        // Counts the living hatchlings of this egg, and their grown form, within reach of the roost.
        private int Flock(EggGrow egg)
        {
            string growling = egg.m_grownPrefab.name;
            Growup mature = egg.m_grownPrefab.GetComponent<Growup>();
            string matured = mature && mature.m_grownPrefab ? mature.m_grownPrefab.name : null;
            float reach = Plugin.RoostReach.Value;
            int count = 0;
            foreach (Character fowl in Character.GetAllCharacters())
            {
                if (!fowl || fowl.IsDead() || Vector3.Distance(fowl.transform.position, transform.position) > reach)
                {
                    continue;
                }
                string prefab = Utils.GetPrefabName(fowl.gameObject);
                if (prefab == growling || prefab == matured)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// How long until the next chick hatches, or null when there is nothing warming.
        /// </summary>
        private string Warming()
        {
            List<float> starts = Starts();
            if (starts.Count == 0)
            {
                return null;
            }
            EggGrow egg = NextEgg(Read(), out _, out _);
            if (!egg)
            {
                return null;
            }
            float due = egg.m_growTime - (float)(ZNet.instance.GetTimeSeconds() - starts[0]);
            string eggs = starts.Count == 1 ? "an egg" : starts.Count + " eggs";
            return $"Warming {eggs}: next chick in {Mathf.CeilToInt(Mathf.Max(0f, due) / 60f)} min";
        }

        // --- inspection ---
        public float GetHoverOffset() => 0f;

        /// <summary>
        /// The roost's name.
        /// </summary>
        public string GetHoverName() => Localization.instance.Localize("$piece_potato_roost");

        /// <summary>
        /// Takes the roost's eggs and gathering status for the hover text.
        /// </summary>
        /// <returns>The roost's name with the egg tally, the egg list, a line while eggs are warming, and the use hints.</returns>
        public string GetHoverText()
        {
            if (!Valid)
            {
                return "";
            }
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                return Localization.instance.Localize("$piece_potato_roost\n$piece_noaccess");
            }
            Stock stock = Read();
            var lines = new List<string>();
            foreach (KeyValuePair<string, int> entry in stock.Entries)
            {
                if (Split(entry.Key, out string prefab, out int quality))
                {
                    lines.Add($"{entry.Value} {ItemName(prefab)}{(quality > 1 ? " " + new string('★', quality - 1) : "")}");
                }
            }
            string list = lines.Count == 0 ? "No eggs" : string.Join(", ", lines.ToArray());
            string warming = Warming();
            if (warming != null)
            {
                list += "\n" + warming;
            }
            string text = "$piece_potato_roost" + $" ({stock.Total}/{Plugin.RoostCapacity.Value})\n" + list +
                          "\n[<color=yellow><b>$KEY_Use</b></color>] Gather eggs: " + (Gathering ? "On" : "Off");
            if (stock.Total > 0)
            {
                text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Take the eggs";
            }
            return Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !Valid)
            {
                return false;
            }
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return true;
            }
            if (alt)
            {
                if (Read().Total > 0)
                {
                    view.InvokeRPC("PotatoRoost_Take");
                }
            }
            else
            {
                bool wasGathering = Gathering;
                view.InvokeRPC("PotatoRoost_Toggle");
                user.Message(MessageHud.MessageType.Center,
                    wasGathering ? "The roost stops gathering eggs" : "The roost gathers eggs again");
            }
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private void RPC_Toggle(long sender)
        {
            if (Valid && view.IsOwner())
            {
                view.GetZDO().Set(OffKey, Gathering);
            }
        }

        // The owner empties the roost and sends the eggs to the player who asked.
        private void RPC_Take(long sender)
        {
            if (!Valid || !view.IsOwner())
            {
                return;
            }
            Stock stock = Read();
            if (stock.Total == 0)
            {
                return;
            }
            Write(new Stock());
            view.InvokeRPC(sender, "PotatoRoost_Give", stock.Format());
        }

        private void RPC_Give(long sender, string packed)
        {
            Player player = Player.m_localPlayer;
            Vector3 at = player ? player.transform.position + Vector3.up : transform.position + Vector3.up;
            foreach (KeyValuePair<string, int> entry in Stock.Parse(packed).Entries)
            {
                Hand(entry.Key, entry.Value, player ? player.GetInventory() : null, at);
            }
            if (player)
            {
                player.Message(MessageHud.MessageType.Center, "You take the eggs");
            }
        }

        /// <summary>
        /// Puts eggs into the inventory in stacks and drops what does not fit, or everything when there is no inventory, at the given spot.
        /// </summary>
        /// <remarks>
        /// An entry whose prefab cannot be found is skipped.
        /// </remarks>
        private static void Hand(string key, int count, Inventory inventory, Vector3 at)
        {
            if (!Split(key, out string prefab, out int quality))
            {
                return;
            }
            GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                return;
            }
            int left = count;
            int limit = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (left > 0)
            {
                int stack = Math.Min(left, limit);
                left -= stack;
                ItemDrop.ItemData data = drop.m_itemData.Clone();
                data.m_dropPrefab = item;
                data.m_stack = stack;
                data.m_quality = quality;
                if (inventory == null || !inventory.CanAddItem(data, stack) || !inventory.AddItem(data))
                {
                    ItemDrop.DropItem(data, stack, at + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                }
            }
        }

        private void OnDestroyed()
        {
            if (!Valid || !view.IsOwner())
            {
                return;
            }
            Stock stock = Read();
            Write(new Stock());
            foreach (KeyValuePair<string, int> entry in stock.Entries)
            {
                Hand(entry.Key, entry.Value, null, transform.position + Vector3.up * 0.5f);
            }
        }
    }

    /// <summary>
    /// A roost's egg stock: a count per key, in the order the keys were first added.
    /// </summary>
    /// <remarks>
    /// Stored as "key:count;key:count"; keys holding ';' or ':' are not taken.
    /// </remarks>
    internal sealed class Stock
    {
        private readonly List<KeyValuePair<string, int>> entries = new List<KeyValuePair<string, int>>();

        public IEnumerable<KeyValuePair<string, int>> Entries => entries;

        public int Total => entries.Sum(entry => entry.Value);

        public static Stock Parse(string text)
        {
            var stock = new Stock();
            if (string.IsNullOrEmpty(text))
            {
                return stock;
            }
            foreach (string part in text.Split(';'))
            {
                int cut = part.LastIndexOf(':');
                if (cut > 0 && int.TryParse(part.Substring(cut + 1), out int count))
                {
                    stock.Add(part.Substring(0, cut), count);
                }
            }
            return stock;
        }

        public string Format() => string.Join(";", entries.Select(entry => entry.Key + ":" + entry.Value).ToArray());

        public int Count(string item)
        {
            int at = entries.FindIndex(entry => entry.Key == item);
            return at >= 0 ? entries[at].Value : 0;
        }

        public void Add(string item, int count)
        {
            if (string.IsNullOrEmpty(item) || count <= 0 || item.IndexOfAny(new[] { ';', ':' }) >= 0)
            {
                return;
            }
            int at = entries.FindIndex(entry => entry.Key == item);
            if (at < 0)
            {
                entries.Add(new KeyValuePair<string, int>(item, count));
            }
            else
            {
                entries[at] = new KeyValuePair<string, int>(item, (int)Math.Min((long)entries[at].Value + count, int.MaxValue));
            }
        }

        public bool Remove(string item, int count)
        {
            int at = entries.FindIndex(entry => entry.Key == item);
            if (at < 0 || count <= 0 || entries[at].Value < count)
            {
                return false;
            }
            int left = entries[at].Value - count;
            if (left == 0)
            {
                entries.RemoveAt(at);
            }
            else
            {
                entries[at] = new KeyValuePair<string, int>(item, left);
            }
            return true;
        }
    }
}
