/*
 * Keeps a cask's contents in its networked object as one string, where each base item is an entry
 * "prefab@startTicks" and entries are separated by ';'. Any client reads that string to show
 * progress, but changes go through RPCs that only the owning instance applies. The add RPC sends
 * back whatever doesn't fit to the sender through the give RPC. A batch is ready once the network
 * time since its start reaches the fermenter duration. A periodic cover check moves the start of
 * unready batches to now while the cask is exposed or has no roof. Tapping removes the ready
 * batches and spawns their output after a short delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace EvlaLio
{
    // A cask that ferments like the Fermenter: drop in mead bases, take out the ones that are ready. It uses the
    // Fermenter's recipes and Potato Tweaks' fermenter speed and output settings when that plugin is loaded.
    public class Cask : MonoBehaviour, Hoverable, Interactable
    {
        private const string BatchesKey = "PotatoCask.Batches";
        /// <summary>
        /// Seconds between the tap effect and the drinks appearing.
        /// </summary>
        private const float TapDelay = 1.5f;
        /// <summary>
        /// Seconds between cover probes, unless a probe is forced.
        /// </summary>
        private const float CoverEvery = 10f;

        /// <summary>
        /// Scales the local offsets below, which are given in unscaled model units.
        /// </summary>
        internal const float Size = 1.5f;

        // Where the drinks come out, and where the cover is checked.
        private static readonly Vector3 OutputPoint = new Vector3(-1.05f, 0.58f, 0f);
        private static readonly Vector3 RoofCheck = new Vector3(0f, 2.15f, 0f);

        /// <summary>
        /// The Fermenter component of the game's fermenter prefab, cached for all casks and looked
        /// up on first use.
        /// </summary>
        private static Fermenter fermenter;
        /// <summary>
        /// Starts true so that nothing reads as roofless before the first cover probe.
        /// </summary>
        private bool hasRoof = true;

        private ZNetView view;
        private float nextCover;
        /// <summary>
        /// Throttles Update to one call every 2 seconds, and UpdateCover then applies its own
        /// longer interval.
        /// </summary>
        private float nextCheck;
        private bool exposed;

        /// <summary>
        /// One base item. Start is the network time in DateTime ticks at which it was added, or at
        /// which it was last reset by exposure.
        /// </summary>
        private struct Batch
        {
            public string Prefab;
            public long Start;
        }

        private bool Valid => view && view.IsValid();

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            // The RPCs and the destroy hook are only registered when the view has a ZDO.
            if (!view || view.GetZDO() == null) return;
            view.Register<string, int>("PotatoCask_Add", RPC_Add);
            view.Register("PotatoCask_Tap", RPC_Tap);
            view.Register<string, int>("PotatoCask_Give", RPC_Give);

            WearNTear wear = GetComponent<WearNTear>();
            if (wear) wear.m_onDestroyed += OnDestroyed;
        }

        private static Fermenter Fermenter()
        {
            // Unity's null check also treats a destroyed component as missing, which sends the
            // lookup through again.
            if (fermenter) return fermenter;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("fermenter") : null;
            fermenter = prefab ? prefab.GetComponent<Fermenter>() : null;
            return fermenter;
        }

        private static Fermenter.ItemConversion Recipe(string prefab)
        {
            Fermenter f = Fermenter();
            if (f == null || f.m_conversion == null) return null;
            // Matches on the input prefab's GameObject name, and the first matching recipe wins.
            return f.m_conversion.FirstOrDefault(c => c != null && c.m_from && c.m_from.gameObject.name == prefab);
        }

        // A Potato Tweaks fermenter setting, or 1 when that plugin or the setting isn't there.
        private static float TweaksSetting(string key)
        {
            try
            {
                // Reads the float entry from the other plugin's config. The value is clamped to at
                // least 0.1 so that Duration stays finite, and any exception falls back to 1.
                if (Chainloader.PluginInfos.TryGetValue("potato.tweaks", out PluginInfo info) && info.Instance
                    && info.Instance.Config.TryGetEntry("13 - Fermenters", key, out BepInEx.Configuration.ConfigEntry<float> entry))
                    return Mathf.Max(0.1f, entry.Value);
            }
            catch (Exception) { }
            return 1f;
        }

        private static float Duration()
        {
            // With a 2400 s duration and Speed 2, a batch needs 1200 s. The 2400 s default applies
            // when the prefab isn't found.
            return (Fermenter() ? Fermenter().m_fermentationDuration : 2400f) / TweaksSetting("Speed");
        }

        private static int Yield(Fermenter.ItemConversion recipe)
        {
            // With 6 produced items and Output 1.5, a batch yields 9. With Output 0.1 it yields
            // 0.6, which rounds to 1, and the minimum is also 1.
            return Math.Max(1, Mathf.RoundToInt(recipe.m_producedItems * TweaksSetting("Output")));
        }

        private List<Batch> Read()
        {
            List<Batch> batches = new List<Batch>();
            if (!Valid) return batches;
            // Splitting at the last '@' keeps any '@' inside a prefab name. Entries without a name
            // before the '@', or with unparseable ticks, are skipped.
            foreach (string entry in view.GetZDO().GetString(BatchesKey, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int divider = entry.LastIndexOf('@');
                if (divider > 0 && long.TryParse(entry.Substring(divider + 1), out long ticks))
                    batches.Add(new Batch { Prefab = entry.Substring(0, divider), Start = ticks });
            }
            return batches;
        }

        private void Write(List<Batch> batches)
        {
            // Needs a valid view, and each caller checks Valid before it gets here.
            view.GetZDO().Set(BatchesKey, string.Join(";", batches.Select(b => b.Prefab + "@" + b.Start).ToArray()));
        }

        // The kind of mead the cask is working on, when mixing is off.
        private static string Brewing(List<Batch> batches)
        {
            // Returns null when any kind may be added. With mixing off, the first batch fixes the
            // kind.
            return Plugin.CaskMix.Value || batches.Count == 0 ? null : batches[0].Prefab;
        }

        private static double Age(Batch batch)
        {
            // Ready compares this against the duration as it is now, so a changed Speed setting
            // moves every batch at once.
            return (ZNet.instance.GetTime() - new DateTime(batch.Start)).TotalSeconds;
        }

        private static bool Ready(Batch batch)
        {
            return Age(batch) >= Duration();
        }

        private void Update()
        {
            if (!Valid || Time.time < nextCheck) return;
            nextCheck = Time.time + 2f;
            UpdateCover(false);
        }

        // Only the owning instance writes, so clients don't fight over it. The time elapsed is kept as zero while the
        // cask's exposed, which is what stops it fermenting while it's out in the rain.
        private void UpdateCover(bool now)
        {
            if (!now && Time.time < nextCover) return;
            nextCover = Time.time + CoverEvery;

            // The probe point is RoofCheck scaled by Size, which is 3.225 units up in local space.
            Cover.GetCoverForPoint(transform.TransformPoint(RoofCheck * Size), out float cover, out hasRoof, 0.5f);
            exposed = cover < 0.7f;
            // A sheltered cask returns before the owner check, so nothing is written.
            if (!exposed && hasRoof) return;

            if (!view.IsOwner()) return;
            List<Batch> batches = Read();
            bool changed = false;
            // The time is taken once, so every reset batch gets the same start.
            long ticks = ZNet.instance.GetTime().Ticks;
            for (int i = 0; i < batches.Count; i++)
            {
                // Ready batches stay ready. An unready batch restarts from zero, so a batch that
                // was 30 minutes in goes back to age 0.
                if (Ready(batches[i])) continue;
                batches[i] = new Batch { Prefab = batches[i].Prefab, Start = ticks };
                changed = true;
            }
            if (changed) Write(batches);
        }

        public float GetHoverOffset() => 0f;

        public string GetHoverName()
        {
            return Localization.instance.Localize("$piece_potato_cask");
        }

        public string GetHoverText()
        {
            if (!Valid) return "";
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
                return Localization.instance.Localize("$piece_potato_cask\n$piece_noaccess");

            List<Batch> batches = Read();
            // The header shows the stored count against the configured limit.
            StringBuilder text = new StringBuilder("$piece_potato_cask" + string.Format(" ({0}/{1})", batches.Count, Plugin.CaskBatches.Value));
            if (batches.Count == 0) text.Append("\n$piece_container_empty");

            float duration = Duration();
            foreach (Batch batch in batches)
            {
                Fermenter.ItemConversion recipe = Recipe(batch.Prefab);
                string name = recipe != null && recipe.m_from ? recipe.m_from.m_itemData.m_shared.m_name : batch.Prefab;
                if (Ready(batch)) text.Append("\n" + name + ": <color=yellow>$piece_fermenter_ready</color>");
                else if (!hasRoof) text.Append("\n" + name + ": $piece_fermenter_needroof");
                else if (exposed) text.Append("\n" + name + ": $piece_fermenter_exposed");
                else text.Append(string.Format("\n{0}: {1} min left", name, Mathf.CeilToInt((float)(duration - Age(batch)) / 60f)));
            }
            // Use taps when anything is ready, and otherwise adds. The number-key hint appears
            // whenever there's room, even when Use would tap.
            if (batches.Any(Ready)) text.Append("\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_tap");
            else if (batches.Count < Plugin.CaskBatches.Value) text.Append("\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_add");
            if (batches.Count < Plugin.CaskBatches.Value) text.Append("\n[<color=yellow><b>1-8</b></color>] Add mead bases from your hotbar");
            return Localization.instance.Localize(text.ToString());
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !Valid) return false;
            if (!PrivateArea.CheckAccess(transform.position)) return true;
            // Tapping takes precedence over adding.
            if (Read().Any(Ready))
            {
                view.InvokeRPC("PotatoCask_Tap");
                return true;
            }
            string brewing = Brewing(Read());
            // Takes the first recipe, in the fermenter's own order, whose input the user carries.
            // When mixing is off, only the kind being brewed counts. Interact then adds one item.
            ItemDrop.ItemData item = Fermenter()?.m_conversion?.Where(c => c != null && c.m_from && (brewing == null || c.m_from.gameObject.name == brewing))
                .Select(c => user.GetInventory().GetItem(c.m_from.m_itemData.m_shared.m_name))
                .FirstOrDefault(i => i != null);
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                return true;
            }
            Add(user, item, 1);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!Valid || item == null) return false;
            if (!PrivateArea.CheckAccess(transform.position)) return true;

            if (item.m_dropPrefab == null || Recipe(item.m_dropPrefab.name) == null)
            {
                user.Message(MessageHud.MessageType.Center, "That doesn't brew");
                return true;
            }
            // The whole stack is offered, and Add trims it to the free room.
            Add(user, item, item.m_stack);
            return true;
        }

        private void Add(Humanoid user, ItemDrop.ItemData item, int wanted)
        {
            // Forces a fresh cover probe so an exposed cask refuses items right away.
            UpdateCover(true);
            if (!hasRoof)
            {
                user.Message(MessageHud.MessageType.Center, "$piece_fermenter_needroof");
                return;
            }
            if (exposed)
            {
                user.Message(MessageHud.MessageType.Center, "$piece_fermenter_exposed");
                return;
            }
            List<Batch> batches = Read();
            string brewing = Brewing(batches);
            // Checked here for the message, and checked again on the owner, where the contents may
            // have changed in the meantime.
            if (brewing != null && brewing != item.m_dropPrefab.name)
            {
                user.Message(MessageHud.MessageType.Center, "The cask is brewing " + (Recipe(brewing)?.m_from?.m_itemData.m_shared.m_name ?? brewing));
                return;
            }
            int room = Plugin.CaskBatches.Value - batches.Count;
            if (room <= 0)
            {
                user.Message(MessageHud.MessageType.Center, "The cask is full");
                return;
            }
            // With a limit of 4, one batch stored and a stack of 5, this takes 3.
            int count = Math.Min(room, Math.Min(wanted, item.m_stack));
            string prefab = item.m_dropPrefab.name;
            string name = item.m_shared.m_name;
            // The items leave the inventory before the RPC is sent, and the owner gives back
            // anything it can't store.
            if (!user.GetInventory().RemoveItem(item, count)) return;

            view.InvokeRPC("PotatoCask_Add", prefab, count);
            user.Message(MessageHud.MessageType.Center, string.Format("$msg_added {0} x{1}", name, count));
        }

        private void RPC_Add(long sender, string prefab, int count)
        {
            // Only the owning instance applies additions.
            if (!Valid || !view.IsOwner() || count <= 0 || Recipe(prefab) == null) return;
            List<Batch> batches = Read();
            string brewing = Brewing(batches);
            // A different kind adds nothing. Otherwise the free room caps the count, so with a
            // limit of 4, 3 stored and 3 sent, 1 is added and 2 are returned.
            int added = brewing != null && brewing != prefab ? 0 : Math.Min(count, Math.Max(0, Plugin.CaskBatches.Value - batches.Count));
            long now = ZNet.instance.GetTime().Ticks;
            for (int i = 0; i < added; i++) batches.Add(new Batch { Prefab = prefab, Start = now });
            if (added > 0)
            {
                Write(batches);
                Fermenter()?.m_addedEffects.Create(transform.position, transform.rotation);
            }
            // Sends the surplus only to the client that sent the items.
            if (count > added) view.InvokeRPC(sender, "PotatoCask_Give", prefab, count - added);
        }

        private void RPC_Tap(long sender)
        {
            if (!Valid || !view.IsOwner()) return;
            List<Batch> batches = Read();
            List<Batch> ready = batches.Where(Ready).ToList();
            if (ready.Count == 0) return;
            // Ready batches are written out before pouring, so a second tap during the delay finds
            // nothing.
            Write(batches.Where(b => !Ready(b)).ToList());

            Fermenter()?.m_tapEffects.Create(transform.position, transform.rotation);
            StartCoroutine(Pour(ready.Select(b => b.Prefab).ToList()));
        }

        /// <summary>
        /// Runs on the owner. Each spawned item is placed 0.05 higher than the one before, starting
        /// at 0.3 above the spout.
        /// </summary>
        private IEnumerator Pour(List<string> prefabs)
        {
            yield return new WaitForSeconds(TapDelay);
            Vector3 at = transform.TransformPoint(OutputPoint * Size);
            Fermenter()?.m_spawnEffects.Create(at, Quaternion.identity);

            float rise = 0.3f;
            foreach (string prefab in prefabs)
            {
                Fermenter.ItemConversion recipe = Recipe(prefab);
                if (recipe == null || !recipe.m_to) continue;
                for (int i = 0; i < Yield(recipe); i++)
                {
                    ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(recipe.m_to, at + Vector3.up * rise, Quaternion.identity));
                    rise += 0.05f;
                }
            }
        }

        /// <summary>
        /// Runs on the client that sent the items. The whole count goes into the local player's
        /// inventory only if all of it fits, and otherwise every item is dropped at the player, or
        /// at the cask when there is no local player.
        /// </summary>
        private void RPC_Give(long sender, string prefab, int count)
        {
            Player player = Player.m_localPlayer;
            GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (!item || count <= 0) return;
            Inventory inventory = player ? player.GetInventory() : null;
            if (inventory != null && inventory.CanAddItem(item, count) && inventory.AddItem(item, count)) return;
            Vector3 at = player ? player.transform.position + Vector3.up : transform.position + Vector3.up;
            for (int i = 0; i < count; i++) ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(item, at, Quaternion.identity));
        }

        // Pulling it down drops each batch where the cask stood: the finished drinks if it was ready, the base if not.
        private void OnDestroyed()
        {
            if (!Valid || !view.IsOwner()) return;
            List<Batch> batches = Read();
            // The contents are cleared before anything is spawned, so the batches can't drop
            // twice.
            Write(new List<Batch>());
            foreach (Batch batch in batches)
            {
                Fermenter.ItemConversion recipe = Recipe(batch.Prefab);
                if (recipe == null) continue;
                bool ferment = Ready(batch);
                ItemDrop drop = ferment ? recipe.m_to : recipe.m_from;
                // Here i is the number of items to drop and j is the counter.
                for (int i = ferment ? Yield(recipe) : 1, j = 0; j < i; j++)
                {
                    Vector3 at = transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.4f;
                    ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(drop.gameObject, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)));
                }
            }
        }
    }
}
