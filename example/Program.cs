// The host's part, and no more: builds the game stand-in's world, loads the plugin as BepInEx would,
// raises Jotunn's events, enters a world, places the six pieces from the Hammer and prints their hover.
using System;
using System.IO;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

Vanilla.Build();
var dll = typeof(EvlaLio.Plugin).Assembly.Location;
Chainloader.LoadPlugin(typeof(EvlaLio.Plugin), dll, Path.Combine(AppContext.BaseDirectory, "config"));
PrefabManager.RaiseVanillaPrefabsAvailable();
Vanilla.EnterWorld();

var player = Player.m_localPlayer;
var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
Console.WriteLine("The Hammer offers: " + string.Join(", ", hammer.GetOffered().ConvertAll(p => Localization.instance.Localize(p.m_name))));
var offered = hammer.GetOffered().FindAll(p => p.name.StartsWith("piece_potato_"));

var placed = new System.Collections.Generic.List<GameObject>();
for (int i = 0; i < offered.Count; i++)
{
    var at = player.transform.position + player.transform.forward * 4f + player.transform.right * (i - offered.Count / 2f) * 4f;
    placed.Add(UnityEngine.Object.Instantiate(offered[i].gameObject, at, player.transform.rotation));
}
for (int i = 0; i < 30; i++) Engine.Frame(0.1f);

foreach (var piece in placed)
{
    var hover = piece.GetComponent<Hoverable>();
    Console.WriteLine($"--- {Utils.GetPrefabName(piece)} ---\n{hover?.GetHoverText()}");
}
