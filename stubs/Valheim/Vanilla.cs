// Stand-in for the game's own content (its prefabs, items, creatures, recipes and materials), built in code, and the host's way into a world.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Host hooks: Build() makes the game's prefabs once (asleep under an inactive holder) and registers them in
/// Jotunn's prefab cache; EnterWorld() makes a fresh world (ZNet, ZNetScene, ObjectDB, Pathfinding) and spawns the
/// local player; SpawnPlayer and Spawn put things into it.
/// </summary>
public static class Vanilla
{
    /// <summary>Every networked prefab, items included.</summary>
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();
    public static readonly List<Material> Materials = new List<Material>();

    /// <summary>The object holding ZNet, ZNetScene, ObjectDB and Pathfinding while in a world.</summary>
    public static GameObject World { get; private set; }

    static GameObject s_holder;
    static PieceTable s_hammerTable;
    static Texture2D s_iconTexture;

    public static GameObject Prefab(string name) => Prefabs.FirstOrDefault(p => p && p.name == name);

    static ItemDrop ItemDropOf(string name) => Items.FirstOrDefault(p => p && p.name == name)?.GetComponent<ItemDrop>();

    public static void Build()
    {
        if (s_holder) return;
        s_holder = new GameObject("_GamePrefabs");
        s_holder.SetActive(false);
        // Only the pieces that Building adds below go on this hammer table, unlike the game's
        // hammer, which offers all of the game's building pieces.
        s_hammerTable = New("_HammerPieceTable", "Default").AddComponent<PieceTable>();

        // materials the pieces and items are drawn with
        Material iron = NewMaterial("ironchest", "Custom/Piece");
        NewMaterial("BlackMetalChest_mat", "Custom/Piece");
        Material wood = NewMaterial("woodwall", "Custom/Piece");
        Material stone = NewMaterial("stonewall", "Custom/Piece");
        Material skin = NewMaterial("animal_skin", "Standard");

        // building materials
        foreach (var (name, english, size) in new[]
        {
            ("Wood", "Wood", new Vector3(0.8f, 0.15f, 0.15f)), ("FineWood", "Fine wood", new Vector3(0.8f, 0.12f, 0.12f)),
            ("RoundLog", "Core wood", new Vector3(1f, 0.2f, 0.2f)), ("YggdrasilWood", "Yggdrasil wood", new Vector3(0.8f, 0.15f, 0.15f)),
            ("Stone", "Stone", new Vector3(0.25f, 0.2f, 0.25f)), ("Flint", "Flint", new Vector3(0.15f, 0.08f, 0.12f)),
            ("Copper", "Copper", new Vector3(0.3f, 0.08f, 0.12f)), ("Tin", "Tin", new Vector3(0.3f, 0.08f, 0.12f)),
            ("Bronze", "Bronze", new Vector3(0.3f, 0.08f, 0.12f)), ("Iron", "Iron", new Vector3(0.3f, 0.08f, 0.12f)),
            ("BlackMetal", "Black metal", new Vector3(0.3f, 0.08f, 0.12f)), ("Tar", "Tar", new Vector3(0.2f, 0.25f, 0.2f)),
            ("IronNails", "Iron nails", new Vector3(0.15f, 0.05f, 0.1f)),
        })
            Item(name, english, name == "IronNails" ? 100 : 50, size, "model");

        // food: honey, what the animals eat, the meats, jerky, meads and their bases
        Item("Honey", "Honey", 50, new Vector3(0.14f, 0.18f, 0.14f));
        Item("Raspberry", "Raspberries", 50, new Vector3(0.05f, 0.05f, 0.05f));
        Item("Carrot", "Carrot", 50, new Vector3(0.25f, 0.05f, 0.05f));
        foreach (var (name, english, length) in new[]
        {
            ("RawMeat", "Boar meat", 0.3f), ("WolfMeat", "Wolf meat", 0.3f), ("BjornMeat", "Bear meat", 0.35f),
            ("DeerMeat", "Deer meat", 0.3f), ("NeckTail", "Neck tail", 0.25f), ("LoxMeat", "Lox meat", 0.45f),
            ("ChickenMeat", "Chicken meat", 0.2f), ("HareMeat", "Hare meat", 0.2f), ("BugMeat", "Seeker meat", 0.3f),
            ("SerpentMeat", "Serpent meat", 0.5f), ("AsksvinMeat", "Asksvin tail", 0.35f), ("VoltureMeat", "Volture meat", 0.3f),
            ("MooseMeat", "Moose meat", 0.45f), ("BoneMawSerpentMeat", "Bone Maw meat", 0.5f),
        })
            Item(name, english, 20, new Vector3(length, 0.08f, length * 0.6f));
        Item("BoarJerky", "Boar jerky", 20, new Vector3(0.25f, 0.02f, 0.08f), "attach", NewMaterial("BoarJerky_material", "Standard"));
        Item("WolfJerky", "Wolf jerky", 20, new Vector3(0.27f, 0.02f, 0.08f));
        foreach (var (name, english) in new[] { ("MeadBaseTasty", "Mead base: Tasty"), ("MeadBaseHealthMinor", "Mead base: Minor healing") })
            Item(name, english, 10, new Vector3(0.2f, 0.3f, 0.2f));
        foreach (var (name, english) in new[] { ("MeadTasty", "Tasty mead"), ("MeadHealthMinor", "Minor healing mead") })
            Item(name, english, 10, new Vector3(0.1f, 0.2f, 0.1f));
        ItemDrop egg = Item("ChickenEgg", "Egg", 20, new Vector3(0.07f, 0.09f, 0.07f));
        Item("Hammer", "Hammer", 1, new Vector3(0.15f, 0.5f, 0.1f)).m_itemData.m_shared.m_buildPieces = s_hammerTable;

        // pieces
        Building("piece_table", "Wood table", new Vector3(1.6f, 0.8f, 0.9f), wood);
        CraftingStation forge = Building("forge", "Forge", new Vector3(1.6f, 1.4f, 1.2f), stone).AddComponent<CraftingStation>();
        forge.m_name = forge.GetComponent<Piece>().m_name;
        CraftingStation cauldron = Building("piece_cauldron", "Cauldron", new Vector3(1f, 0.8f, 1f), iron).AddComponent<CraftingStation>();
        cauldron.m_name = cauldron.GetComponent<Piece>().m_name;

        // This campfire is just a box model with a heat trigger of radius 3, half a unit above its
        // base. The game's fire pit also has a Fireplace that burns fuel and gives light.
        GameObject fire = Building("fire_pit", "Campfire", new Vector3(1.2f, 0.3f, 1.2f), stone);
        GameObject heat = New("_heat", "Default", fire.transform);
        heat.transform.localPosition = Vector3.up * 0.5f;
        SphereCollider warmth = heat.AddComponent<SphereCollider>();
        warmth.radius = 3f;
        warmth.isTrigger = true;
        heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;

        Fermenter fermenter = Building("fermenter", "Fermenter", new Vector3(1.2f, 1.4f, 1.2f), wood).AddComponent<Fermenter>();
        // Only these two mead bases ferment here, each into 6 meads, unlike the game's fermenter,
        // which takes many more bases.
        foreach (var (from, to) in new[] { ("MeadBaseTasty", "MeadTasty"), ("MeadBaseHealthMinor", "MeadHealthMinor") })
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = ItemDropOf(from), m_to = ItemDropOf(to), m_producedItems = 6 });

        Building("piece_cookingstation", "Cooking station", new Vector3(1.4f, 1f, 0.6f), iron).AddComponent<CookingStation>();

        // recipes: the game's jerky, from a meat and a honey
        AddRecipe("BoarJerky", 2, ("RawMeat", 1), ("Honey", 1));
        AddRecipe("WolfJerky", 2, ("WolfMeat", 1), ("Honey", 1));

        // creatures: boars that are tamed, eat and breed; hens that lay eggs that hatch into chicks; a greyling that
        // picks fights; the player
        List<ItemDrop> boarFood = new List<ItemDrop> { ItemDropOf("Raspberry"), ItemDropOf("Carrot") };
        List<ItemDrop> henFood = new List<ItemDrop>();
        GameObject boar = Animal("Boar", "Boar", 1f, skin, boarFood);
        GameObject piggy = Animal("Boar_piggy", "Piggy", 0.5f, skin, boarFood);
        Grows(piggy, boar, 3000f);
        Breeds(boar, piggy);
        GameObject hen = Animal("Hen", "Hen", 0.5f, skin, henFood);
        GameObject chick = Animal("Chicken", "Chick", 0.3f, skin, henFood);
        Grows(chick, hen, 1800f);
        Breeds(hen, egg.gameObject);
        egg.gameObject.AddComponent<EggGrow>().m_grownPrefab = chick;

        GameObject greyling = Creature<Humanoid>("Greyling", "Greyling", 0.8f, skin, Character.Faction.ForestMonsters, "enemy_greyling");
        greyling.AddComponent<MonsterAI>();

        Creature<Player>("Player", "Viking", 1f, skin, Character.Faction.Players, "player");

        foreach (GameObject prefab in Prefabs) Jotunn.Managers.PrefabManager.Cache.Register(prefab);
        foreach (Material material in Materials) Jotunn.Managers.PrefabManager.Cache.Register(material);
        Jotunn.Managers.PrefabManager.Cache.Register(s_hammerTable.gameObject);
        Localization.instance.AddWord("hud_tame", "Tame");
        Localization.instance.AddWord("hud_wild", "Wild");
        Localization.instance.AddWord("hud_tamehungry", "Hungry");
        Localization.instance.AddWord("hud_tamehappy", "Happy");
        Localization.instance.AddWord("hud_tameness", "Tameness");
        Localization.instance.AddWord("hud_follow", "Follow");
        Localization.instance.AddWord("hud_stay", "Stay");
        Localization.instance.AddWord("hud_tamefollow", "is following you");
        Localization.instance.AddWord("hud_tamestay", "stays");
    }

    /// <summary>A fresh world: ZNet, ZNetScene (the prefabs), ObjectDB (items, recipes), Pathfinding; then the local player at the origin.</summary>
    public static void EnterWorld()
    {
        Build();
        LeaveWorld();
        GameObject world = new GameObject("_World");
        world.SetActive(false);
        world.AddComponent<ZNet>();
        world.AddComponent<ZNetScene>().m_prefabs = new List<GameObject>(Prefabs);
        ObjectDB db = world.AddComponent<ObjectDB>();
        db.m_items = new List<GameObject>(Items);
        db.m_recipes = new List<Recipe>(Recipes);
        world.AddComponent<Pathfinding>();
        World = world;
        world.SetActive(true);
        SpawnPlayer(Vector3.zero);
    }

    /// <summary>Destroys every live networked object and the world.</summary>
    public static void LeaveWorld()
    {
        foreach (ZNetView view in ZNetScene.s_instances.Values.ToList())
            if (view) Object.Destroy(view.gameObject);
        ZNetScene.s_instances.Clear();
        if (World) Object.Destroy(World);
        World = null;
    }

    /// <summary>Spawns a player and makes it the local player.</summary>
    public static Player SpawnPlayer(Vector3 position)
    {
        Build();
        Player player = Object.Instantiate(Prefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        player.m_playerID = ZNet.GetUID();
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>A live instance of a prefab of ZNetScene (or of the game's own); an item is put into the world as dropped.</summary>
    public static GameObject Spawn(string prefab, Vector3 position)
    {
        GameObject source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (!source) source = Prefab(prefab);
        if (!source) return null;
        GameObject go = Object.Instantiate(source, position, Quaternion.identity);
        ItemDrop item = go.GetComponent<ItemDrop>();
        if (item) ItemDrop.OnCreateNew(item);
        return go;
    }

    // --- building blocks ---

    static GameObject New(string name, string layer, Transform parent = null)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent ? parent : s_holder.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    static string Word(string key, string english)
    {
        Localization.instance.AddWord(key, english);
        return "$" + key;
    }

    static Material NewMaterial(string name, string shader)
    {
        Material material = new Material(Shader.Find(shader)) { name = name };
        Materials.Add(material);
        return material;
    }

    static Sprite Icon(string name)
    {
        // Every item and piece icon is a sprite over this one shared 2x2 texture, unlike the
        // game's drawn icon art.
        if (!s_iconTexture) s_iconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "icons" };
        Sprite sprite = Sprite.Create(s_iconTexture, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }

    /// <summary>
    /// An item prefab: ItemDrop (a "$item_…" name, its stack size and icon, m_dropPrefab itself), ZNetView, Rigidbody and a
    /// box collider on the "item" layer, a child model (named attach or model) drawn with its own material, and its sparkles.
    /// </summary>
    static ItemDrop Item(string name, string english, int stack, Vector3 size, string model = "attach", Material material = null)
    {
        GameObject go = New(name, "item");
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = Word("item_" + name.ToLowerInvariant(), english);
        shared.m_maxStackSize = stack;
        shared.m_icons = new[] { Icon(name) };
        drop.m_itemData.m_dropPrefab = go;
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = size;
        GameObject look = New(model, "item", go.transform);
        // The item's look is a plain box the size of its collider, unlike the game's modelled
        // items.
        look.AddComponent<MeshFilter>().sharedMesh = Box(name, size, Vector3.zero);
        look.AddComponent<MeshRenderer>().sharedMaterial = material ? material : NewMaterial(name + "_mat", "Standard");
        New("fx_ItemSparkles", "item", go.transform).AddComponent<ParticleSystem>();
        Items.Add(go);
        Prefabs.Add(go);
        return drop;
    }

    /// <summary>
    /// A piece prefab on the "piece" layer: ZNetView, Piece (name, icon), WearNTear, and a child model "New"
    /// with its mesh and box collider; it is offered by the Hammer.
    /// </summary>
    static GameObject Building(string name, string english, Vector3 size, Material material)
    {
        GameObject go = New(name, "piece");
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = Word(name.StartsWith("piece_") ? name : "piece_" + name.Replace("_", ""), english);
        piece.m_icon = Icon(name);
        go.AddComponent<WearNTear>();
        GameObject model = New("New", "piece", go.transform);
        Vector3 center = new Vector3(0f, size.y / 2f, 0f);
        model.AddComponent<MeshFilter>().sharedMesh = Box(name, size, center);
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
        BoxCollider box = model.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center;
        s_hammerTable.m_pieces.Add(go);
        Prefabs.Add(go);
        return go;
    }

    static void AddRecipe(string item, int amount, params (string item, int amount)[] cost)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = ItemDropOf(item);
        recipe.m_amount = amount;
        recipe.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = ItemDropOf(c.item), m_amount = c.amount, m_recover = true }).ToArray();
        Recipes.Add(recipe);
    }

    /// <summary>
    /// A creature prefab on the "character" layer: ZNetView, the body (T), Rigidbody, a capsule, and a skeleton
    /// (Visual/Skeleton/Hips/Spine/Neck/Head) under a skinned mesh of torso, neck and head; m_head is the Head bone.
    /// </summary>
    static GameObject Creature<T>(string name, string english, float scale, Material material, Character.Faction faction, string key) where T : Character
    {
        // A creature here has only a ZNetView, its body, a Rigidbody, a capsule and a simple
        // tube-and-bone skin. The game's creatures also carry components such as ZSyncTransform
        // and an Animator with real models.
        GameObject go = New(name, "character");
        go.AddComponent<ZNetView>();
        T body = go.AddComponent<T>();
        body.m_name = Word(key, english);
        body.m_faction = faction;
        go.AddComponent<Rigidbody>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.35f * scale;
        capsule.height = 1f * scale;
        capsule.center = new Vector3(0f, 0.5f * scale, 0f);

        Transform visual = New("Visual", "character", go.transform).transform;
        Transform skeleton = New("Skeleton", "character", visual).transform;
        Transform hips = Bone("Hips", skeleton, new Vector3(0f, 0.5f, -0.1f) * scale);
        Transform spine = Bone("Spine", hips, new Vector3(0f, 0.05f, 0.35f) * scale);
        Transform neck = Bone("Neck", spine, new Vector3(0f, 0.1f, 0.2f) * scale);
        Transform head = Bone("Head", neck, new Vector3(0f, 0.15f, 0.2f) * scale);
        body.m_head = head;

        GameObject skin = New("Body", "character", visual);
        Transform at = skin.transform;
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        Tube(vertices, triangles, new Vector3(0f, 0.5f, -0.45f) * scale, new Vector3(0f, 0.55f, 0.4f) * scale, 0.3f * scale, true);
        // the neck runs on from inside the torso to the head, as a skin does: no gap or open rim at the neck bone
        Vector3 nape = neck.position - (head.position - neck.position) * 0.5f;
        Tube(vertices, triangles, at.InverseTransformPoint(nape), at.InverseTransformPoint(head.position), 0.12f * scale, false);
        Vector3 snout = head.position + new Vector3(0f, -0.05f, 0.3f) * scale;
        Tube(vertices, triangles, at.InverseTransformPoint(head.position), at.InverseTransformPoint(snout), 0.14f * scale, true);
        Transform[] bones = { hips, spine, neck, head };
        Mesh mesh = new Mesh { name = name + "_body" };
        mesh.vertices = vertices.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateBounds();
        mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * at.localToWorldMatrix).ToArray();
        SkinnedMeshRenderer renderer = skin.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.bones = bones;
        renderer.rootBone = hips;
        renderer.sharedMaterial = material;
        Prefabs.Add(go);
        return go;
    }

    /// <summary>A tameable animal: its body, MonsterAI eating the food, Tameable.</summary>
    static GameObject Animal(string name, string english, float scale, Material material, List<ItemDrop> food)
    {
        GameObject go = Creature<Humanoid>(name, english, scale, material, Character.Faction.AnimalsVeg, "enemy_" + name.ToLowerInvariant());
        go.AddComponent<MonsterAI>().m_consumeItems = new List<ItemDrop>(food);
        go.AddComponent<Tameable>();
        return go;
    }

    static void Grows(GameObject young, GameObject adult, float time)
    {
        Growup grow = young.AddComponent<Growup>();
        grow.m_grownPrefab = adult;
        grow.m_growTime = time;
    }

    static void Breeds(GameObject parent, GameObject offspring) => parent.AddComponent<Procreation>().m_offspring = offspring;

    static Transform Bone(string name, Transform parent, Vector3 local)
    {
        Transform bone = New(name, "character", parent).transform;
        bone.localPosition = local;
        return bone;
    }

    /// <summary>A box mesh of the size round the centre.</summary>
    static Mesh Box(string name, Vector3 size, Vector3 center)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        Vector3 h = size * 0.5f;
        Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
        for (int a = 0; a < 3; a++)
        {
            Vector3 n = axes[a], u = axes[(a + 1) % 3], v = axes[(a + 2) % 3];
            for (int sign = -1; sign <= 1; sign += 2)
            {
                int start = vertices.Count;
                foreach (var (du, dv) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                    vertices.Add(center + Vector3.Scale(n * sign + u * du + v * dv, h));
                if (sign > 0) triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                else triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
        }
        Mesh mesh = new Mesh { name = name };
        mesh.vertices = vertices.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A tube of 12 sides and 4 segments from one point to another, closed at both ends or open.</summary>
    static void Tube(List<Vector3> vertices, List<int> triangles, Vector3 from, Vector3 to, float radius, bool closed)
    {
        const int Sides = 12, Segments = 4;
        Vector3 axis = (to - from).normalized;
        Vector3 side = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
        Vector3 up = Vector3.Cross(side, axis);
        int start = vertices.Count;
        for (int r = 0; r <= Segments; r++)
        {
            Vector3 at = Vector3.Lerp(from, to, r / (float)Segments);
            for (int s = 0; s < Sides; s++)
            {
                float angle = s * Mathf.PI * 2f / Sides;
                vertices.Add(at + (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius);
            }
        }
        for (int r = 0; r < Segments; r++)
            for (int s = 0; s < Sides; s++)
            {
                int i = start + r * Sides + s, i1 = start + r * Sides + (s + 1) % Sides;
                triangles.AddRange(new[] { i, i + Sides, i1, i1, i + Sides, i1 + Sides });
            }
        if (!closed) return;
        int back = vertices.Count, front = back + 1;
        vertices.Add(from);
        vertices.Add(to);
        for (int s = 0; s < Sides; s++)
        {
            triangles.AddRange(new[] { back, start + (s + 1) % Sides, start + s });
            int last = start + Segments * Sides;
            triangles.AddRange(new[] { front, last + s, last + (s + 1) % Sides });
        }
    }
}
