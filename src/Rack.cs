/*
 * Runs a wall rack that turns raw meat into jerky over time, with one honey spent per meat. The
 * rack's only persistent state is a single string in its ZDO that lists what hangs on each of nine
 * hooks and when it was hung; every method reads that string fresh rather than keeping a copy.
 * Interact and UseItem take meat and honey from the player locally and send one add call per meat
 * to the owner, which writes the string. Take and destruction are also handled by the owner, which
 * sends items back through give calls or spawns them as drops. Update polls the string once a
 * second and rebuilds a hook's models only when its meat or ready state changes.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using static Piece;

namespace EvlaLio
{
    // A wall rack with nine hooks: hang raw meat with a honey, and once the rack time has passed the
    // hook holds jerky.
    public partial class Rack : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The ZDO key that holds the hook string; changing it makes racks that are already built
        /// read as empty.
        /// </summary>
        private const string HooksKey = "PotatoRack.Hooks";
        /// <summary>
        /// Sets the length of every hook array, the number of entries Read parses and the hover
        /// count; each position table below has one entry per hook, in hook order.
        /// </summary>
        internal const int Hooks = 9;

        /// <summary>
        /// Multiplies every table point in Curl and Floor into the rack's local space; for example,
        /// BigCurl[0] with Pierce becomes (-0.304, 0.863, -0.486) * 2 = (-0.608, 1.726, -0.972).
        /// </summary>
        internal const float Size = 2f;

        /// <summary>
        /// Per-hook points used by Curl for meat placement, HookPoint effects and drops, and by the
        /// Hang pose directly without Pierce.
        /// </summary>
        private static readonly Vector3[] BigCurl =
        {
            new Vector3(-0.304f, 0.828f, -0.486f), new Vector3(0.110f, 0.838f, -0.509f), new Vector3(0.441f, 0.827f, -0.495f),
            new Vector3(-0.307f, 0.833f, -0.036f), new Vector3(0.085f, 0.821f, 0.017f), new Vector3(0.458f, 0.830f, 0.020f),
            new Vector3(-0.296f, 0.824f, 0.494f), new Vector3(0.096f, 0.825f, 0.493f), new Vector3(0.440f, 0.826f, 0.495f),
        };

        /// <summary>
        /// Per-hook points used for honey placement while a hook is raw.
        /// </summary>
        private static readonly Vector3[] SmallCurl =
        {
            new Vector3(-0.315f, 0.832f, -0.433f), new Vector3(0.098f, 0.830f, -0.440f), new Vector3(0.443f, 0.831f, -0.440f),
            new Vector3(-0.300f, 0.836f, 0.027f), new Vector3(0.101f, 0.827f, -0.031f), new Vector3(0.459f, 0.838f, -0.041f),
            new Vector3(-0.317f, 0.837f, 0.426f), new Vector3(0.098f, 0.831f, 0.440f), new Vector3(0.438f, 0.835f, 0.434f),
        };

        /// <summary>
        /// Per-hook points for the first of the two jerky strips; SmallFloor gives the second.
        /// </summary>
        private static readonly Vector3[] BigFloor =
        {
            new Vector3(-0.3038f, 0.8704f, -0.4888f), new Vector3(0.1103f, 0.8708f, -0.4929f), new Vector3(0.4407f, 0.8706f, -0.4950f),
            new Vector3(-0.3068f, 0.8689f, -0.0437f), new Vector3(0.0851f, 0.8651f, 0.0427f), new Vector3(0.4580f, 0.8745f, 0.0459f),
            new Vector3(-0.2965f, 0.8664f, 0.4906f), new Vector3(0.0955f, 0.8698f, 0.4978f), new Vector3(0.4396f, 0.8704f, 0.4954f),
        };

        private static readonly Vector3[] SmallFloor =
        {
            new Vector3(-0.3147f, 0.8813f, -0.4148f), new Vector3(0.0975f, 0.8812f, -0.4209f), new Vector3(0.4429f, 0.8810f, -0.4150f),
            new Vector3(-0.3004f, 0.8789f, 0.0313f), new Vector3(0.1013f, 0.8670f, -0.0383f), new Vector3(0.4585f, 0.8741f, -0.0471f),
            new Vector3(-0.3166f, 0.8812f, 0.4146f), new Vector3(0.0983f, 0.8828f, 0.4218f), new Vector3(0.4379f, 0.8751f, 0.4174f),
        };

        /// <summary>
        /// Added to the y of a floor point in Floor before scaling.
        /// </summary>
        private const float JerkyLift = 0.03f;

        private const float HookY = 0.825f;
        /// <summary>
        /// Added to the y of a curl point in Curl before scaling.
        /// </summary>
        private const float Pierce = 0.035f;
        /// <summary>
        /// ShowHook turns this into the space passed to Hanging.Place: 0.41 * 2 * 1.05 = 0.861, and
        /// half of that for each jerky strip.
        /// </summary>
        private const float SpaceAlong = 0.41f;
        /// <summary>
        /// Becomes the width passed to Hanging.Place: 0.47 * 2 = 0.94.
        /// </summary>
        private const float SpaceAcross = 0.47f;
        private const float Overlap = 1.05f;
        /// <summary>
        /// Target height for the honey model, scatter radius for drops in OnDestroyed, and side of
        /// the fallback bounds in Copy.
        /// </summary>
        private const float HoneyHeight = 0.3f;
        /// <summary>
        /// Extra scale applied to each jerky strip on top of its fitted scale.
        /// </summary>
        private const float JerkyScale = 1.12f;

        /// <summary>
        /// Vertex lists per prefab, filled by Points; a null entry records that a prefab could not
        /// be read, so it is not retried.
        /// </summary>
        private static readonly Dictionary<string, Vector3[]> modelPoints = new Dictionary<string, Vector3[]>();

        private const float TopBand = 0.03f;

        private static readonly Dictionary<string, Vector3[]> Anchors = new Dictionary<string, Vector3[]>
        {
            { "Honey", new[] { new Vector3(0.065f, -0.005f, 0.294f), new Vector3(0.077f, 0.020f, -0.300f) } },
            { "BoarJerky", new[] { new Vector3(-0.049f, 0.035f, 0.197f), new Vector3(-0.049f, 0.035f, 0.197f) } },
            { "WolfJerky", new[] { new Vector3(-0.053f, 0.041f, 0.268f), new Vector3(0.029f, 0.009f, -0.244f) } },
            { "BearJerky_TW", new[] { new Vector3(-0.049f, 0.035f, 0.197f), new Vector3(-0.049f, 0.035f, 0.197f) } },
            { "FoxJerky_TW", new[] { new Vector3(0.007f, 0.013f, 0.115f), new Vector3(0.007f, 0.013f, 0.115f) } },
        };

        // The pose each raw meat is hung in: its rotation, its scale and the point that goes on the hook.
        private struct Hang
        {
            /// <summary>
            /// Applied to the meat copy as its local rotation.
            /// </summary>
            public readonly Quaternion Rotation;
            /// <summary>
            /// Multiplies the copy's own local scale.
            /// </summary>
            public readonly float Scale;
            /// <summary>
            /// Point on the meat model that ShowHook puts on the hook: the copy is moved so that
            /// Scale * (Rotation * Point) lands on BigCurl[index] * Size.
            /// </summary>
            public readonly Vector3 Point;

            public Hang(Quaternion rotation, float scale, Vector3 point)
            {
                Rotation = rotation;
                Scale = scale;
                Point = point;
            }
        }

        /// <summary>
        /// Raw meat prefab names with a fixed pose; a meat not listed here is fitted through
        /// Hanging.Place instead.
        /// </summary>
        private static readonly Dictionary<string, Hang> Hangs = new Dictionary<string, Hang>
        {
            { "RawMeat", new Hang(new Quaternion(0.5f, -0.5f, 0.5f, 0.5f), 1f, new Vector3(0.0203f, 0.0023f, -0.2379f)) },
            { "WolfMeat", new Hang(new Quaternion(0.7071068f, 0f, 0f, 0.7071068f), 1f, new Vector3(0.1235f, 0.0397f, -0.2912f)) },
            { "BjornMeat", new Hang(new Quaternion(0.7071068f, 0f, 0f, 0.7071068f), 1f, new Vector3(-0.0074f, -0.0447f, -0.2148f)) },
            { "FoxMeat_TW", new Hang(new Quaternion(0.5f, -0.5f, 0.5f, 0.5f), 1f, new Vector3(0.0112f, 0.0121f, -0.1899f)) },
            { "DeerMeat", new Hang(new Quaternion(0f, 0.7071068f, 0.7071068f, 0f), 1f, new Vector3(0.0005f, 0.0153f, -0.0234f)) },
            { "rae_HorseMeat", new Hang(new Quaternion(0f, 0.7071068f, 0.7071068f, 0f), 1f, new Vector3(0.0005f, 0.0153f, -0.0234f)) },
            { "AsksvinMeat", new Hang(new Quaternion(-0.5f, 0.5f, 0.5f, 0.5f), 1f, new Vector3(-0.0016f, 0.0963f, 0.1535f)) },
            { "HareMeat", new Hang(new Quaternion(-0.5f, 0.5f, -0.5f, 0.5f), 1f, new Vector3(-0.4668f, 0.0160f, -0.1023f)) },
            { "SharkMeat_TW", new Hang(new Quaternion(-0.5f, 0.5f, 0.5f, 0.5f), 0.723f, new Vector3(0.1043f, -0.0016f, 0.0170f)) },
            { "ChickenMeat", new Hang(new Quaternion(0.7071068f, 0f, 0f, 0.7071068f), 1f, new Vector3(-0.0138f, 0.0162f, -0.0349f)) },
            { "VoltureMeat", new Hang(new Quaternion(0f, 0.7071068f, 0.7071068f, 0f), 1f, new Vector3(-0.1024f, 0.1349f, 0.2350f)) },
            { "NeckTail", new Hang(new Quaternion(0.7071068f, 0f, 0f, 0.7071068f), 1f, new Vector3(0.0029f, 0.0270f, -0.2797f)) },
            { "LoxMeat", new Hang(new Quaternion(0.7071068f, 0f, 0f, 0.7071068f), 1f, new Vector3(0.0121f, 0.0238f, -0.4296f)) },
            { "BearSteak_TW", new Hang(new Quaternion(0f, 0.7071068f, 0.7071068f, 0f), 1f, new Vector3(-0.0331f, 0.0317f, 0.1135f)) },
            { "MooseMeat", new Hang(new Quaternion(-0.5f, -0.5f, 0.5f, 0.5f), 0.608f, new Vector3(1.4427f, -0.0275f, -0.0892f)) },
            { "BugMeat", new Hang(new Quaternion(-0.5f, -0.5f, 0.5f, 0.5f), 1f, new Vector3(0.5916f, 0.1597f, -0.0943f)) },
            { "SerpentMeat", new Hang(new Quaternion(0.5f, -0.5f, 0.5f, 0.5f), 0.751f, new Vector3(-0.0055f, 0.0228f, -0.4764f)) },
            { "BoneMawSerpentMeat", new Hang(new Quaternion(0.5f, -0.5f, 0.5f, 0.5f), 0.981f, new Vector3(0.0025f, -0.0279f, -0.5543f)) },
        };

        // What hangs on one hook, and since when (in game-time ticks).
        private struct Hook
        {
            /// <summary>
            /// Prefab name of the raw meat; null or empty marks a free hook.
            /// </summary>
            public string Meat;
            /// <summary>
            /// DateTime ticks of ZNet time when the meat was hung; Age turns them back into elapsed
            /// seconds.
            /// </summary>
            public long Start;

            public bool Empty { get { return string.IsNullOrEmpty(Meat); } }
        }

        /// <summary>
        /// Fallback pairs with a fixed yield of two, used only for meats that no qualifying recipe
        /// maps.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] GamePairs =
        {
            new KeyValuePair<string, string>("RawMeat", "BoarJerky"),
            new KeyValuePair<string, string>("WolfMeat", "WolfJerky"),
        };

        /// <summary>
        /// Cached meat-to-(jerky prefab, yield) map, tied to the ObjectDB instance in jerkyForDb; a
        /// different instance triggers a rebuild.
        /// </summary>
        private static Dictionary<string, KeyValuePair<string, int>> jerkyFor;
        private static ObjectDB jerkyForDb;
        /// <summary>
        /// Cooking station taken from its prefab; used only for its add effect when a meat is hung.
        /// </summary>
        private static CookingStation spit;

        private ZNetView view;

        /// <summary>
        /// Builds the map from three sources in order: recipes, GamePairs, then Jerky.ByMeat. The
        /// first source that names a meat wins. With no ObjectDB it caches an empty map against
        /// null, and that map is rebuilt once an instance exists.
        /// </summary>
        internal static Dictionary<string, KeyValuePair<string, int>> JerkyFor()
        {
            var db = ObjectDB.instance;
            if (jerkyFor != null && jerkyForDb == db)
            {
                return jerkyFor;
            }

            jerkyFor = new Dictionary<string, KeyValuePair<string, int>>();
            jerkyForDb = db;
            if (!db)
            {
                return jerkyFor;
            }

            // A recipe with one meat and one honey whose output is a jerky.
            foreach (var recipe in db.m_recipes)
            {
                // Keeps only enabled recipes with exactly two resources whose output prefab name
                // contains "Jerky", ignoring case.
                if (!recipe || !recipe.m_item || !recipe.m_enabled || recipe.m_resources == null
                    || recipe.m_resources.Length != 2 || recipe.m_item.gameObject.name.IndexOf("Jerky", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                var honey = recipe.m_resources.FirstOrDefault(r => r.m_resItem && r.m_resItem.gameObject.name == "Honey");
                // Takes the first non-honey resource as the meat; a recipe whose resources are
                // both honey yields null here and is skipped.
                var meat = recipe.m_resources.FirstOrDefault(r => r.m_resItem && r.m_resItem.gameObject.name != "Honey");
                if (honey == null || meat == null || honey.m_amount != 1 || meat.m_amount != 1)
                {
                    continue;
                }

                var raw = meat.m_resItem.gameObject.name;
                // When several recipes use the same meat, the first one in m_recipes is kept.
                if (!jerkyFor.ContainsKey(raw))
                {
                    // The yield is the recipe amount with a floor of one; for example, a recipe
                    // making two BoarJerky from RawMeat and Honey stores RawMeat -> (BoarJerky,
                    // 2).
                    jerkyFor[raw] = new KeyValuePair<string, int>(recipe.m_item.gameObject.name, Math.Max(1, recipe.m_amount));
                }
            }

            // The game's own pairs, in case their recipes are missing.
            foreach (var pair in GamePairs)
            {
                // Added only when both the meat and the jerky prefab exist in this ObjectDB.
                if (!jerkyFor.ContainsKey(pair.Key) && db.GetItemPrefab(pair.Key) && db.GetItemPrefab(pair.Value))
                {
                    jerkyFor[pair.Key] = new KeyValuePair<string, int>(pair.Value, 2);
                }
            }

            // The extra kinds of jerky registered by this mod.
            foreach (var kind in Jerky.ByMeat.Values)
            {
                if (!jerkyFor.ContainsKey(kind.Meat) && db.GetItemPrefab(kind.Meat) && db.GetItemPrefab(kind.Prefab))
                {
                    jerkyFor[kind.Meat] = new KeyValuePair<string, int>(kind.Prefab, 2);
                }
            }

            return jerkyFor;
        }

        internal static void LogPairs()
        {
            // Clearing the cache forces a full rebuild, so the log reflects the current recipes.
            jerkyFor = null;
            var pairs = JerkyFor();
            Plugin.Log.LogInfo("Læraðr's Rack dries " + pairs.Count + " meats: " + string.Join(", ", pairs.Select(p => p.Key + " -> " + p.Value.Key + " x" + p.Value.Value).ToArray()));
        }

        private static CookingStation Spit()
        {
            // A found station is reused; while none is found, each call looks again.
            if (spit)
            {
                return spit;
            }

            // Without a ZNetScene there is nothing to look up, and callers skip the effect.
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("piece_cookingstation") : null;
            spit = prefab ? prefab.GetComponent<CookingStation>() : null;
            return spit;
        }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            // Without a ZDO nothing is registered, so RPCs and destruction handling stay off for
            // this instance.
            if (!view || view.GetZDO() == null)
            {
                return;
            }

            // Registered on every peer so each one can receive the calls; the add and take
            // handlers act only on the owner, while give acts on whoever receives it.
            view.Register<string>("PotatoRack_Add", RPC_Add);
            view.Register("PotatoRack_Take", RPC_Take);
            view.Register<string, int>("PotatoRack_Give", RPC_Give);

            var wear = GetComponent<WearNTear>();
            if (wear)
            {
                // Lets the owner empty the hooks into drops when the piece is destroyed.
                wear.m_onDestroyed += OnDestroyed;
            }
        }

        private bool Valid { get { return view && view.IsValid(); } }

        // The hooks are kept in the ZDO as "meat@ticks" entries separated by semicolons.
        private Hook[] Read()
        {
            // Starts with nine default hooks, which are all empty, so an invalid view reads as an
            // empty rack.
            Hook[] hooks = new Hook[Hooks];
            if (!Valid)
            {
                return hooks;
            }

            // Entries map to hooks by position; for example, "RawMeat@5;;WolfMeat@9" gives hook 0
            // RawMeat, hook 1 empty, hook 2 WolfMeat and the rest empty.
            string[] parts = view.GetZDO().GetString(HooksKey, "").Split(';');
            for (int i = 0; i < Hooks && i < parts.Length; i++)
            {
                // The last '@' splits name from ticks; at > 0 requires a non-empty name, and any
                // entry that fails to parse reads as an empty hook.
                int at = parts[i].LastIndexOf('@');
                long start;
                if (at > 0 && long.TryParse(parts[i].Substring(at + 1), out start))
                {
                    hooks[i] = new Hook { Meat = parts[i].Substring(0, at), Start = start };
                }
            }
            return hooks;
        }

        private void Write(Hook[] hooks)
        {
            // Writes one entry per hook, with empty hooks as empty strings, so nine hooks always
            // give eight semicolons and positions survive a later Read.
            view.GetZDO().Set(HooksKey, string.Join(";", hooks.Select(h => h.Empty ? "" : h.Meat + "@" + h.Start).ToArray()));
        }

        private static double Age(Hook hook)
        {
            // If ZNet time is earlier than the stored start, the age is negative and the hook
            // stays not ready.
            return (ZNet.instance.GetTime() - new DateTime(hook.Start)).TotalSeconds;
        }

        private static float Duration()
        {
            // RackTime is in minutes; 30 gives 1800 seconds.
            return Plugin.RackTime.Value * 60f;
        }

        private static bool Ready(Hook hook)
        {
            return !hook.Empty && Age(hook) >= Duration();
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$piece_potato_rack");
        }

        public string GetHoverText()
        {
            if (!Valid)
            {
                return "";
            }

            // Checked without flashing the ward, so merely hovering shows only the no-access text.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                return Localization.instance.Localize("$piece_potato_rack\n$piece_noaccess");
            }

            Hook[] hooks = Read();
            int used = hooks.Count(h => !h.Empty);
            // The header shows used over total, for example "(3/9)".
            StringBuilder text = new StringBuilder("$piece_potato_rack" + string.Format(" ({0}/{1})", used, Hooks));
            if (used == 0)
            {
                text.Append("\n$piece_container_empty");
            }

            // One line pair per meat kind. Three ready RawMeat with a yield of two show "x6". Raw
            // meats show the soonest remaining time, rounded up to whole minutes with a minimum of
            // one, so 90 seconds left reads as 2 min.
            foreach (IGrouping<string, Hook> group in hooks.Where(h => !h.Empty).GroupBy(h => h.Meat))
            {
                int ready = group.Count(Ready);
                int raw = group.Count() - ready;
                string name = ItemName(group.Key);
                // A ready meat that has no jerky mapping gets no ready line.
                if (ready > 0 && JerkyFor().TryGetValue(group.Key, out KeyValuePair<string, int> jerky))
                {
                    text.Append(string.Format("\n{0} x{1}: <color=yellow>ready</color>", ItemName(jerky.Key), ready * jerky.Value));
                }

                if (raw > 0)
                {
                    double left = group.Where(h => !Ready(h)).Min(h => Duration() - Age(h));
                    text.Append(string.Format("\n{0} x{1}: {2} min left", name, raw, Mathf.Max(1, Mathf.CeilToInt((float)left / 60f))));
                }
            }

            // The take prompt replaces the hang prompt, matching Interact, which takes before it
            // hangs.
            if (hooks.Any(Ready))
            {
                text.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Take the jerky");
            }
            else if (used < Hooks)
            {
                text.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Hang raw meat and honey");
            }

            if (used < Hooks)
            {
                // Shown whenever a hook is free, because UseItem can still hang meat while jerky
                // waits.
                text.Append("\n[<color=yellow><b>1-8</b></color>] Hang meat from your hotbar");
            }

            return Localization.instance.Localize(text.ToString());
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing; only a single press acts.
            if (hold || !Valid)
            {
                return false;
            }

            // This check flashes the ward, and returning true consumes the press even when access
            // is refused.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return true;
            }

            // If any hook is ready, the press collects jerky and does not hang meat.
            if (Read().Any(Ready))
            {
                view.InvokeRPC("PotatoRack_Take");
                return true;
            }

            var pairs = JerkyFor();
            // Picks the first inventory item whose prefab is in the map, and hangs just one of it.
            ItemDrop.ItemData meat = user.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && pairs.ContainsKey(i.m_dropPrefab.name));
            if (meat == null)
            {
                user.Message(MessageHud.MessageType.Center, "No raw meat that dries into jerky", 0, null, false);
                return true;
            }

            Add(user, meat, 1);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!Valid || item == null)
            {
                return false;
            }

            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return true;
            }

            // Honey alone is refused with its own hint, since honey is only taken alongside a
            // meat.
            if (!item.m_dropPrefab || !JerkyFor().ContainsKey(item.m_dropPrefab.name))
            {
                bool honey = item.m_dropPrefab && item.m_dropPrefab.name == "Honey";
                user.Message(MessageHud.MessageType.Center, honey ? "Hang a raw meat; the honey goes with it" : "That doesn't dry into jerky", 0, null, false);
                return true;
            }

            // Offers the whole stack; Add trims it to free hooks and available honey.
            Add(user, item, item.m_stack);
            return true;
        }

        // Takes as many meats, each with a honey, as there are free hooks and asks the owner to hang them.
        private void Add(Humanoid user, ItemDrop.ItemData meat, int wanted)
        {
            // Counted from this peer's view of the ZDO; if the owner finds the rack full, RPC_Add
            // refunds the meat and honey.
            int free = Read().Count(h => h.Empty);
            if (free == 0)
            {
                user.Message(MessageHud.MessageType.Center, "Every hook is taken", 0, null, false);
                return;
            }

            Inventory inventory = user.GetInventory();
            GameObject honeyPrefab = ObjectDB.instance.GetItemPrefab("Honey");
            // Honey is counted and removed by its shared name, with the localization token as a
            // fallback when the prefab is missing.
            string honeyName = honeyPrefab ? honeyPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "$item_honey";
            int honey = inventory.CountItems(honeyName, -1, true);
            if (honey == 0)
            {
                user.Message(MessageHud.MessageType.Center, "Each meat needs a honey with it", 0, null, false);
                return;
            }

            // Takes the smallest of free hooks, the requested amount, the stack and the honey; 4
            // free hooks, a stack of 10 and 3 honey give 3.
            int count = Math.Min(Math.Min(free, wanted), Math.Min(meat.m_stack, honey));
            // Read before RemoveItem, since removing the whole stack can take the item out of the
            // inventory.
            string prefab = meat.m_dropPrefab.name;
            string name = meat.m_shared.m_name;
            // If the meat cannot be removed, the honey is left untouched and nothing is sent.
            if (!inventory.RemoveItem(meat, count))
            {
                return;
            }

            inventory.RemoveItem(honeyName, count, -1, true);
            // One call per meat, and the owner fills one free hook per call.
            for (int i = 0; i < count; i++)
            {
                view.InvokeRPC("PotatoRack_Add", prefab);
            }

            user.Message(MessageHud.MessageType.Center, string.Format("$msg_added {0} x{1}", name, count), 0, null, false);
        }

        private static string ItemName(string prefab)
        {
            // Falls back to the raw prefab name when the item is unknown or ObjectDB is missing.
            GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                return prefab;
            }

            return drop.m_itemData.m_shared.m_name;
        }

        private void RPC_Add(long sender, string meat)
        {
            // Only the owner writes the hook string, so adds from several players are applied one
            // at a time.
            if (!Valid || !view.IsOwner())
            {
                return;
            }

            Hook[] hooks = Read();
            int free = Array.FindIndex(hooks, h => h.Empty);
            // When the rack is full or the meat no longer maps to jerky, the meat and its honey go
            // back to the sender.
            if (free < 0 || !JerkyFor().ContainsKey(meat))
            {
                view.InvokeRPC(sender, "PotatoRack_Give", meat, 1);
                view.InvokeRPC(sender, "PotatoRack_Give", "Honey", 1);
                return;
            }

            // Uses the lowest free hook, stamped with the current ZNet time in ticks.
            hooks[free] = new Hook { Meat = meat, Start = ZNet.instance.GetTime().Ticks };
            Write(hooks);
            // Plays the cooking station's add effect at the hook, if the station was found.
            Spit()?.m_addEffect.Create(HookPoint(free), transform.rotation, null, 1f, -1, default(ZDOID));
        }

        private void RPC_Take(long sender)
        {
            if (!Valid || !view.IsOwner())
            {
                return;
            }

            // Every ready hook is emptied. A mapped meat adds its jerky yield to the totals, and
            // an unmapped one returns the meat and a honey. Two ready RawMeat at a yield of two
            // plus one WolfMeat give {BoarJerky: 4, WolfJerky: 2}.
            Hook[] hooks = Read();
            var pairs = JerkyFor();
            Dictionary<string, int> counts = new Dictionary<string, int>();
            for (int i = 0; i < Hooks; i++)
            {
                if (!Ready(hooks[i]))
                {
                    continue;
                }

                if (pairs.TryGetValue(hooks[i].Meat, out KeyValuePair<string, int> jerky))
                {
                    Count(counts, jerky.Key, jerky.Value);
                }
                else
                {
                    Count(counts, hooks[i].Meat, 1);
                    Count(counts, "Honey", 1);
                }

                hooks[i] = default(Hook);
            }

            // Nothing ready means no write and no items.
            if (counts.Count == 0)
            {
                return;
            }

            Write(hooks);
            foreach (KeyValuePair<string, int> item in counts)
            {
                // One give call per item kind, addressed to the player who asked.
                view.InvokeRPC(sender, "PotatoRack_Give", item.Key, item.Value);
            }
        }

        private static void Count(Dictionary<string, int> counts, string prefab, int add)
        {
            int count;
            // Adds to the running total for a prefab, starting from zero when it is absent.
            counts[prefab] = (counts.TryGetValue(prefab, out count) ? count : 0) + add;
        }

        private void RPC_Give(long sender, string prefab, int count)
        {
            // Runs on the receiving peer and gives to that peer's local player.
            Player player = Player.m_localPlayer;
            GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            // Unknown prefabs and non-positive counts are dropped silently.
            if (!item || count <= 0)
            {
                return;
            }

            Inventory inventory = player ? player.GetInventory() : null;
            // Adds the items only if the whole count fits; otherwise every one of them is spawned
            // as a separate drop.
            if (inventory != null && inventory.CanAddItem(item, count) && inventory.AddItem(item, count))
            {
                ItemDrop drop = item.GetComponent<ItemDrop>();
                player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + drop.m_itemData.m_shared.m_name, count, drop.m_itemData.GetIcon(), false);
                return;
            }

            // No room: drop it at the player's feet, or at the rack.
            Vector3 position = player ? player.transform.position + Vector3.up : transform.position + Vector3.up;
            for (int i = 0; i < count; i++)
            {
                ItemDrop.OnCreateNew(Instantiate(item, position, Quaternion.identity), false);
            }
        }

        private void OnDestroyed()
        {
            if (!Valid || !view.IsOwner())
            {
                return;
            }

            Hook[] hooks = Read();
            var pairs = JerkyFor();
            // The ZDO is cleared before anything is spawned, so the contents are written out as
            // empty before the drops appear.
            Write(new Hook[Hooks]);
            for (int i = 0; i < Hooks; i++)
            {
                if (hooks[i].Empty)
                {
                    continue;
                }

                List<KeyValuePair<string, int>> drops = new List<KeyValuePair<string, int>>();
                // A ready, mapped meat drops its jerky yield; anything else drops the meat back
                // with its honey.
                if (Ready(hooks[i]) && pairs.TryGetValue(hooks[i].Meat, out KeyValuePair<string, int> jerky))
                {
                    drops.Add(jerky);
                }
                else
                {
                    drops.Add(new KeyValuePair<string, int>(hooks[i].Meat, 1));
                    drops.Add(new KeyValuePair<string, int>("Honey", 1));
                }

                foreach (KeyValuePair<string, int> drop in drops)
                {
                    GameObject item = ObjectDB.instance.GetItemPrefab(drop.Key);
                    if (!item)
                    {
                        continue;
                    }

                    for (int n = 0; n < drop.Value; n++)
                    {
                        // Each drop lands within HoneyHeight (0.3) of the hook point, with a
                        // random yaw.
                        ItemDrop.OnCreateNew(Instantiate(item, HookPoint(i) + UnityEngine.Random.insideUnitSphere * HoneyHeight, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)), false);
                    }
                }
            }
        }

        private static Vector3 Curl(Vector3[] curls, int hook)
        {
            // Lifts the curl point by Pierce and scales it by Size into the rack's local space.
            return (curls[hook] + new Vector3(0f, Pierce, 0f)) * Size;
        }

        private static Vector3 Floor(Vector3[] floors, int hook)
        {
            // For example, BigFloor[0] gets y = (0.8704 + 0.03) * 2 = 1.8008.
            return (floors[hook] + new Vector3(0f, JerkyLift, 0f)) * Size;
        }

        private Vector3 HookLocal(int hook)
        {
            return Curl(BigCurl, hook);
        }

        private Vector3 HookPoint(int hook)
        {
            // The hook's position in world space, used for the add effect and for drops.
            return transform.TransformPoint(HookLocal(hook));
        }

        /// <summary>
        /// The last display key per hook; it starts null, so the first Update calls ShowHook even
        /// for empty hooks, which just clears them.
        /// </summary>
        private readonly string[] shown = new string[Hooks];
        /// <summary>
        /// The holder object built for each hook, destroyed and rebuilt by ShowHook.
        /// </summary>
        private readonly GameObject[] hookModels = new GameObject[Hooks];
        private float nextCheck;

        private void Update()
        {
            // Headless servers never build models.
            if (Time.time < nextCheck || !Valid || GUIManager.IsHeadless())
            {
                return;
            }

            // Once a second is plenty.
            nextCheck = Time.time + 1f;
            Hook[] hooks = Read();
            for (int i = 0; i < Hooks; i++)
            {
                // The key changes only when the meat changes or turns from raw to done, and that
                // is when the hook is rebuilt.
                string key = hooks[i].Empty ? "" : hooks[i].Meat + (Ready(hooks[i]) ? ":done" : ":raw");
                if (key == shown[i])
                {
                    continue;
                }

                shown[i] = key;
                ShowHook(i, hooks[i]);
            }
        }

        private void OnDestroy()
        {
            // Removes the hook holders together with the rack.
            foreach (GameObject model in hookModels)
            {
                if (model)
                {
                    Destroy(model);
                }
            }
        }

        // The meat and honey on one hook while it dries, then two strips of its jerky.
        private void ShowHook(int index, Hook hook)
        {
            // The old holder is always removed first, so an empty hook ends with no models.
            if (hookModels[index])
            {
                Destroy(hookModels[index]);
            }

            hookModels[index] = null;
            if (hook.Empty || !ObjectDB.instance)
            {
                return;
            }

            GameObject holder = new GameObject("Hook" + index.ToString());
            holder.SetActive(false); // built up inactive, so nothing wakes while it is half made
            // Parented with local coordinates kept, so every position below is in the rack's local
            // space.
            holder.transform.SetParent(transform, false);
            hookModels[index] = holder;

            Vector3 curl = Curl(BigCurl, index);
            Vector3 smallCurl = Curl(SmallCurl, index);

            // With Size 2 this gives a space of 0.861 and a width of 0.94.
            float space = SpaceAlong * Size * Overlap;
            float width = SpaceAcross * Size;
            float span = 1.67f;

            if (!Ready(hook))
            {
                GameObject honey = Copy("Honey", holder.transform, out Bounds honeyBounds);

                HoneyRest.Pose[] hangs;
                // Stored honey poses are used only when the table for this meat has exactly one
                // entry per hook.
                if (honey && HoneyRest.Poses.TryGetValue(hook.Meat, out hangs) && hangs.Length == Hooks)
                {
                    honey.transform.localRotation = hangs[index].Rotation;
                    honey.transform.localScale = honey.transform.localScale * hangs[index].Scale;
                    honey.transform.localPosition = hangs[index].Position;
                }
                else if (honey)
                {
                    Hanging.Fit placement = Anchor("Honey", honey, Hanging.Place(honeyBounds, smallCurl, space, width, span, true, Hanging.SignFor("Honey")), smallCurl);
                    // Scales the honey so its fitted height becomes HoneyHeight; a fitted height
                    // of 0.15 gives an extra factor of 2, and the 0.001 floor avoids dividing by
                    // zero.
                    Apply(honey, placement, HoneyHeight / Mathf.Max(placement.High.y - placement.Low.y, 0.001f), smallCurl);
                }

                GameObject meat = Copy(hook.Meat, holder.transform, out Bounds bounds);
                if (meat && Hangs.TryGetValue(hook.Meat, out Hang own))
                {
                    meat.transform.localRotation = own.Rotation;
                    meat.transform.localScale = meat.transform.localScale * own.Scale;
                    // Moves the copy so that its scaled, rotated hang point sits on the unpierced
                    // BigCurl point.
                    meat.transform.localPosition = BigCurl[index] * Size - own.Scale * (own.Rotation * own.Point);
                }
                else if (meat)
                {
                    Apply(meat, Anchor(hook.Meat, meat, Hanging.Place(bounds, curl, space, width, span, true, Hanging.SignFor(hook.Meat)), curl), 1f, curl);
                }
            }
            else
            {
                // With no jerky mapping, a ready hook shows an empty holder.
                if (JerkyFor().TryGetValue(hook.Meat, out KeyValuePair<string, int> jerky))
                {
                    // Jerky kinds with the "deer" shape are tilted and seated by their vertices
                    // instead of being fitted.
                    bool striped = Jerky.Kinds.Any(k => k.Prefab == jerky.Key && k.Shape == "deer");

                    for (int which = 0; which < 2; which++)
                    {
                        // The first strip uses BigFloor and the second uses SmallFloor, each with
                        // only half the space.
                        Vector3 floor = Floor(which == 0 ? BigFloor : SmallFloor, index);
                        GameObject model = Copy(jerky.Key, holder.transform, out Bounds bounds);
                        if (!model)
                        {
                            // A missing jerky prefab leaves this hook with no strips.
                            break;
                        }

                        Hanging.Fit placement = Anchor(jerky.Key, model, Hanging.Place(bounds, floor, space / 2f, width, span, false, Hanging.SignFor(jerky.Key)), floor);
                        float length = placement.High.x - placement.Low.x;
                        if (striped)
                        {
                            // Tilted about the rod, then seated by its highest vertex on the floor.
                            Vector3[] pts = Points(jerky.Key, model);
                            if (pts != null)
                            {
                                Quaternion tilt = Quaternion.Euler(0f, 0f, which == 0 ? 45f : 35f);
                                Quaternion rotation = tilt * placement.Rotation;
                                float scale = placement.Scale * JerkyScale;
                                // The fitted position is scaled by JerkyScale, then rotated by the
                                // same tilt as the model.
                                Vector3 position = tilt * (placement.Position * JerkyScale);

                                // Finds the vertex that ends highest after rotation, scaling and
                                // offset.
                                Vector3 highest = new Vector3(0f, float.NegativeInfinity, 0f);
                                foreach (Vector3 point in pts)
                                {
                                    Vector3 q = position + rotation * (point * scale);
                                    if (q.y > highest.y)
                                    {
                                        highest = q;
                                    }
                                }

                                model.transform.localRotation = rotation;
                                model.transform.localScale = model.transform.localScale * scale;
                                // Moves the strip so that its highest vertex touches the floor
                                // point, then shifts the strips apart by -0.04 and +0.04 along x.
                                model.transform.localPosition = position + floor - highest + new Vector3((which - 0.5f) * 0.04f * 2f, 0f, 0f);
                                continue;
                            }
                        }

                        // Without readable vertices, striped jerky falls back to this fitted
                        // placement.
                        Apply(model, placement, JerkyScale, floor);
                        // (which - 0.5) * 2 gives -1 or +1, so a strip of length 0.5 is shifted by
                        // -0.06 or +0.06.
                        model.transform.localPosition += new Vector3((which - 0.5f) * 2f * length * 0.12f, 0f, 0f);
                    }
                }
            }

            // Switched on only once every child has been placed.
            holder.SetActive(true);
        }

        private static void Apply(GameObject copy, Hanging.Fit fit, float extra, Vector3 hook)
        {
            copy.transform.localRotation = fit.Rotation;
            copy.transform.localScale = copy.transform.localScale * fit.Scale * extra;
            // Scales about the hook point; a fit y of 1.5 under a hook at 1.7 with extra 2 ends at
            // 1.3, and an extra of 1 leaves the fit position unchanged.
            copy.transform.localPosition = hook + (fit.Position - hook) * extra;
        }

        // The shown mesh vertices of a copy in its own frame, cached per prefab; null where a mesh is not readable.
        private static Vector3[] Points(string prefab, GameObject copy)
        {
            // Cached results are returned as they are, including a cached null.
            if (modelPoints.TryGetValue(prefab, out Vector3[] points))
            {
                return points;
            }

            List<Vector3> acc = new List<Vector3>();
            Vector3 scale = copy.transform.localScale;
            // Vertices are carried into the copy's own frame and then multiplied by its local
            // scale, so rotation * (point * scale) at the call site matches the scale later set on
            // the transform.
            Matrix4x4 toCopy = copy.transform.worldToLocalMatrix;
            foreach (MeshFilter part in copy.GetComponentsInChildren<MeshFilter>(true))
            {
                // Parts switched off under the copy are skipped, so hidden meshes do not affect
                // the highest vertex.
                if (!IsShown(part.transform, copy.transform))
                {
                    continue;
                }

                Mesh mesh = part.sharedMesh;
                // Any unreadable or missing mesh makes the whole prefab yield null.
                if (!mesh || !mesh.isReadable)
                {
                    acc = null;
                    break;
                }

                Matrix4x4 m = toCopy * part.transform.localToWorldMatrix;
                foreach (Vector3 p in mesh.vertices)
                {
                    acc.Add(Vector3.Scale(m.MultiplyPoint3x4(p), scale));
                }
            }
            // No vertices also caches null.
            points = acc != null && acc.Count > 0 ? acc.ToArray() : null;
            modelPoints[prefab] = points;
            return points;
        }

        private static bool IsShown(Transform part, Transform root)
        {
            // Walks up from the part to the root, but not through it, so only the root's own
            // active state is ignored.
            for (; part && part != root; part = part.parent)
            {
                if (!part.gameObject.activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        // A copy of an item prefab's attach object, else its model, without shadows.
        private static GameObject Copy(string prefab, Transform parent, out Bounds bounds)
        {
            // A zero-size bounds is returned along with a null copy.
            bounds = new Bounds();
            GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
            if (!item)
            {
                return null;
            }

            // Uses the "attach" child first, then "model"; a prefab with neither gives no copy.
            Transform source = item.transform.Find("attach") ?? item.transform.Find("model");
            if (!source)
            {
                return null;
            }

            GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            Looks.Restore(source.gameObject, copy);

            copy.name = prefab;
            Trough.Strip(copy);
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // Bounds are measured once per prefab at unit scale, falling back to a cube of side
            // 0.3, and then scaled by the copy's own local scale; a size of (0.2, 0.1, 0.5) at
            // scale 2 becomes (0.4, 0.2, 1.0).
            if (!modelBounds.TryGetValue(prefab, out bounds))
            {
                Vector3 parentScale = copy.transform.localScale;
                copy.transform.localScale = Vector3.one;
                if (!Trough.LocalBounds(copy, out bounds))
                {
                    bounds = new Bounds(Vector3.zero, Vector3.one * HoneyHeight);
                }

                copy.transform.localScale = parentScale;
                bounds = new Bounds(Vector3.Scale(bounds.center, parentScale), Vector3.Scale(bounds.size, parentScale));
                modelBounds[prefab] = bounds;
            }
            // Left at the origin; the caller sets the final position.
            copy.transform.localPosition = Vector3.zero;
            return copy;
        }

        /// <summary>
        /// Per-prefab bounds cached by Copy.
        /// </summary>
        private static readonly Dictionary<string, Bounds> modelBounds = new Dictionary<string, Bounds>();
    }
}
