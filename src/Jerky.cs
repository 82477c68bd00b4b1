/*
 * Registers one jerky food item for each entry in a fixed table, plus a cauldron recipe and
 * English names. Each item is a clone of the game's Boar Jerky with its own mesh, material, icon
 * and food values. AddAll drives the flow: it skips kinds whose Mod plugin is not loaded and calls
 * Add to build and register the item. Only when Add succeeds does AddAll record the kind in
 * ByMeat, add its recipe and queue its two strings. Add uses Material, LoadTexture and LoadSprite
 * for the visuals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace EvlaLio
{
	/// <summary>
	/// Jerky: a cauldron recipe per meat, each a copy of Boar Jerky with its own
	/// mesh, its own look and its own food values. Kinds whose meat comes from
	/// another mod are only added when that mod is loaded.
	/// </summary>
	internal static class Jerky
	{
		internal const string Monstrum = "Therzie.Monstrum";
		internal const string OdinHorse = "Raelaziel.OdinHorse";
		const string Description = "Meat dried with honey, on Læraðr's Rack or in the cauldron. A light snack that lasts.";

		/// <summary>
		/// Mod is null for kinds built on base-game meat, and those kinds are always attempted;
		/// Level becomes the recipe's minimum cauldron level.
		/// </summary>
		internal sealed class Kind
		{
			public string Prefab, Meat, Name, Shape, Look;
			public string Mod;
			public float Health, Stamina, Regen, Size = 1f;
			public int Level;
		}

		// Shape picks the mesh, Look the icon and texture, and Size scales the
		// model's attach point.
		internal static readonly Kind[] Kinds = {
			new Kind { Prefab = "PotatoJerky_NeckTail", Meat = "NeckTail", Name = "Neck tail jerky", Shape = "bloodgill", Look = "necktail",
				Health = 19f, Stamina = 19f, Regen = 2f, Level = 1 },
			new Kind { Prefab = "PotatoJerky_Deer",     Meat = "DeerMeat", Name = "Deer jerky",      Shape = "deer",     Look = "deer",
				Health = 26f, Stamina = 26f, Regen = 2f, Level = 1 },
			new Kind { Prefab = "PotatoJerky_Horse",    Meat = "rae_HorseMeat", Name = "Horse jerky", Shape = "deer",  Look = "horse",
				Health = 26f, Stamina = 26f, Regen = 2f, Mod = OdinHorse, Level = 1 },
			new Kind { Prefab = "PotatoJerky_Grizzly",  Meat = "BearSteak_TW", Name = "Grizzly jerky", Shape = "lox", Look = "grizzly",
				Health = 29f, Stamina = 29f, Regen = 3f, Mod = Monstrum, Level = 1 },
			new Kind { Prefab = "PotatoJerky_Bloodgill", Meat = "SharkMeat_TW", Name = "Bloodgill jerky", Shape = "bloodgill", Look = "bloodgill",
				Health = 30f, Stamina = 55f, Regen = 3f, Mod = Monstrum, Level = 5 },
			new Kind { Prefab = "PotatoJerky_Lox",      Meat = "LoxMeat", Name = "Lox jerky",        Shape = "lox",      Look = "lox",
				Health = 38f, Stamina = 38f, Regen = 4f, Level = 4, Size = 1.67f },
			new Kind { Prefab = "PotatoJerky_Chicken",  Meat = "ChickenMeat",  Name = "Chicken jerky", Shape = "bloodgill", Look = "chicken",
				Health = 45f, Stamina = 45f, Regen = 5f, Level = 5 },
			new Kind { Prefab = "PotatoJerky_Hare",     Meat = "HareMeat",     Name = "Hare jerky",    Shape = "deer",     Look = "hare",
				Health = 45f, Stamina = 45f, Regen = 5f, Level = 5 },
			new Kind { Prefab = "PotatoJerky_Seeker",   Meat = "BugMeat",      Name = "Seeker jerky",  Shape = "lox",      Look = "seeker",
				Health = 45f, Stamina = 45f, Regen = 5f, Level = 5 },
			new Kind { Prefab = "PotatoJerky_Serpent",  Meat = "SerpentMeat",  Name = "Serpent jerky", Shape = "serpent",  Look = "serpent",
				Health = 53f, Stamina = 53f, Regen = 3f, Level = 2, Size = 2.14f },
			new Kind { Prefab = "PotatoJerky_Asksvin",  Meat = "AsksvinMeat",  Name = "Asksvin jerky", Shape = "deer",     Look = "asksvin",
				Health = 53f, Stamina = 53f, Regen = 6f, Level = 5 },
			new Kind { Prefab = "PotatoJerky_Volture",  Meat = "VoltureMeat",  Name = "Volture jerky", Shape = "bloodgill", Look = "volture",
				Health = 53f, Stamina = 53f, Regen = 6f, Level = 6 },
			new Kind { Prefab = "PotatoJerky_Moose",    Meat = "MooseMeat",    Name = "Moose jerky",   Shape = "lox",      Look = "moose",
				Health = 60f, Stamina = 60f, Regen = 7f, Level = 7, Size = 1.67f },
			new Kind { Prefab = "PotatoJerky_BoneMaw",  Meat = "BoneMawSerpentMeat", Name = "Bone Maw jerky", Shape = "serpent", Look = "bonemaw",
				Health = 68f, Stamina = 68f, Regen = 6f, Level = 6, Size = 2.14f },
		};

		/// <summary>
		/// Holds only kinds whose item was actually added, keyed by meat prefab name; each meat
		/// appears once in Kinds, so no entry is overwritten.
		/// </summary>
		internal static readonly Dictionary<string, Kind> ByMeat = new Dictionary<string, Kind>();

		internal static void AddAll()
		{
			var english = new Dictionary<string, string>();
			int count = 0;

			foreach (var kind in Kinds)
			{
				// An animal only gets a recipe behind its own mod; a recipe on a
				// missing meat is a red cauldron button, not a free option.
				if (kind.Mod != null && !Chainloader.PluginInfos.ContainsKey(kind.Mod))
					continue;

				try
				{
					// A false return or an exception also skips the recipe, the translations and
					// the count, so no recipe is ever added for an item that was not registered.
					if (!Add(kind))
						continue;
				}
				catch (Exception error)
				{
					Plugin.Log.LogError("Couldn't add " + kind.Name + ": " + error);
					continue;
				}

				ByMeat[kind.Meat] = kind;
				AddRecipe(kind);
				// These keys match the tokens Add puts on the item: "PotatoJerky_Deer" gives
				// "item_potatojerky_deer" here and "$item_potatojerky_deer" on the item.
				english["item_" + kind.Prefab.ToLowerInvariant()] = kind.Name;
				english["item_" + kind.Prefab.ToLowerInvariant() + "_description"] = Description;
				count++;
			}

			// Once for the lot.
			var localization = LocalizationManager.Instance.GetLocalization();
			localization.AddTranslation("English", english);

			Plugin.Log.LogInfo(count + " jerkies added for Læraðr's Rack.");
		}

		static void AddRecipe(Kind kind)
		{
			// One meat and one honey make two jerky at a cauldron of at least the kind's level;
			// Moose, for example, needs level 7.
			ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
			{
				Name = "Recipe_" + kind.Prefab,
				Item = kind.Prefab,
				Amount = 2,
				CraftingStation = "piece_cauldron",
				MinStationLevel = kind.Level,
				Requirements = new[]
				{
					new RequirementConfig { Item = kind.Meat, Amount = 1, Recover = true },
					new RequirementConfig { Item = "Honey", Amount = 1, Recover = true },
				},
			}));
		}

		static bool Add(Kind kind)
		{
			// The clone starts as a full copy of Boar Jerky, so anything not set below, such as
			// the icons when the PNG is missing, stays as Boar Jerky has it.
			var item = new CustomItem(kind.Prefab, "BoarJerky");
			var prefab = item.ItemPrefab;
			if (!prefab)
			{
				Plugin.Log.LogWarning("The game's Boar Jerky wasn't found; no " + kind.Name + " this session.");
				return false;
			}

			var mesh = Assets.LoadMesh("jerkyshape_" + kind.Shape, 1f);
			// A missing mesh returns before ItemManager.AddItem is reached, so this kind is not
			// registered.
			if (!mesh)
				return false;

			var shared = item.ItemDrop.m_itemData.m_shared;
			string entry = "$item_" + kind.Prefab.ToLowerInvariant();
			shared.m_name = entry;
			shared.m_description = entry + "_description";
			shared.m_food = kind.Health;
			shared.m_foodStamina = kind.Stamina;
			shared.m_foodEitr = 0f;
			shared.m_foodRegen = kind.Regen;
			// Every kind gets the same burn time in seconds; eitr and the consume status effect
			// are cleared so that Boar Jerky's values there do not carry over.
			shared.m_foodBurnTime = 1800f;
			shared.m_weight = 0.5f;
			shared.m_maxStackSize = 20;
			shared.m_consumeStatusEffect = null;

			if (!GUIManager.IsHeadless())
			{
				var icon = LoadSprite("jerky_" + kind.Look + "_icon.png");
				if (icon)
					shared.m_icons = new[] { icon };
			}

			var material = Material(kind);

			var meshes = prefab.GetComponentsInChildren<MeshFilter>(true);
			foreach (var filter in meshes)
			{
				// Every mesh under the prefab, inactive ones included, gets the same new mesh; the
				// material is swapped only when both the renderer and the material exist.
				filter.sharedMesh = mesh;
				var renderer = filter.GetComponent<MeshRenderer>();
				if (renderer && material)
					renderer.sharedMaterial = material;

				// Colliders sized for the old mesh are destroyed at once rather than at frame end,
				// so only the new box, fitted to the new mesh's local bounds, is left.
				foreach (var stale in filter.GetComponents<MeshCollider>())
					UnityEngine.Object.DestroyImmediate(stale);
				foreach (var stale in filter.GetComponents<BoxCollider>())
					UnityEngine.Object.DestroyImmediate(stale);
				var box = filter.gameObject.AddComponent<BoxCollider>();
				box.center = mesh.bounds.center;
				box.size = mesh.bounds.size;
			}

			// The whole model is scaled.
			var attach = prefab.transform.Find("attach");
			if (attach)
				attach.localScale *= kind.Size;
			else
				Plugin.Log.LogWarning(kind.Name + ": no attach to size.");

			ItemManager.Instance.AddItem(item);
			return true;
		}

		static Material Material(Kind kind)
		{
			// Working on a copy of the cached Boar Jerky material leaves the shared original
			// untouched; without a source, null is returned and the renderers keep their material.
			var source = PrefabManager.Cache.GetPrefab<Material>("BoarJerky_material");
			if (!source)
				return null;

			var material = new Material(source) { name = "potato_jerky_" + kind.Look };
			if (GUIManager.IsHeadless())
				return material;

			var main = LoadTexture("jerky_" + kind.Look + "_d.png");
			if (main)
				material.SetTexture("_MainTex", main);

			// The strips carry no normal map.
			material.SetTexture("_BumpMap", null);
			// Clearing both the texture and the keyword stops the shader from laying Boar Jerky's
			// normal map over the new texture.
			material.DisableKeyword("_NORMALMAP");
			return material;
		}

		/// <summary>
		/// Reads a PNG from Assets.Dir. A missing file logs a warning and a failed decode returns
		/// null without one; either way the callers keep the old texture.
		/// </summary>
		internal static Texture2D LoadTexture(string file)
		{
			string path = Path.Combine(Assets.Dir, file);
			if (!File.Exists(path))
			{
				Plugin.Log.LogWarning("Missing " + path);
				return null;
			}

			// The 2x2 size is a placeholder that LoadImage replaces with the image's own size;
			// mipmaps suit the 3D model, and point filtering keeps the texels sharp.
			var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
			{
				name = Path.GetFileNameWithoutExtension(file),
				wrapMode = TextureWrapMode.Repeat
			};
			if (!texture.LoadImage(File.ReadAllBytes(path), true))
				return null;
			texture.filterMode = FilterMode.Point;
			return texture;
		}

		static Sprite LoadSprite(string file)
		{
			string path = Path.Combine(Assets.Dir, file);
			if (!File.Exists(path))
			{
				Plugin.Log.LogWarning("Missing " + path);
				return null;
			}

			var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
			{
				name = Path.GetFileNameWithoutExtension(file),
				wrapMode = TextureWrapMode.Clamp
			};
			if (!texture.LoadImage(File.ReadAllBytes(path), true))
				return null;
			texture.filterMode = FilterMode.Bilinear;
			// The sprite spans the whole image with a centred pivot at 100 pixels per unit; unlike
			// LoadTexture it has no mipmaps, clamps at the edges and filters bilinearly.
			return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
		}
	}
}
