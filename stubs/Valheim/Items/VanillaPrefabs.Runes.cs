// Stand-in for the vanilla content the runes and the magnet use: the iron trinket, metal materials, the lore-stone asset and the raids.
using SoftReferenceableAssets;
using UnityEngine;

static partial class VanillaPrefabs
{
    internal const string LoreStonePath = "Assets/world/Props/RuneStones/RuneStone_Boars.prefab";

    static partial void BuildRunes()
    {
        ItemDrop trinket = Item("TrinketIronStamina", "$item_trinketironstamina", ItemDrop.ItemData.ItemType.Trinket, 1, 0, 0.5f);
        ItemDrop.ItemData.SharedData shared = trinket.m_itemData.m_shared;
        shared.m_attachOverride = ItemDrop.ItemData.ItemType.Utility;
        shared.m_equipEffect = new EffectList();
        shared.m_unequipEffect = new EffectList();
        shared.m_useDurability = true;
        shared.m_maxQuality = 3;
        Mesh(Child(trinket.gameObject, "attach"), "TrinketIronStamina");
        Recipe("TrinketIronStamina", others["forge"].GetComponent<CraftingStation>(), "Iron:4:2,LeatherScraps:4:2");

        // The ward's own stone, which the runes cloned from it hide.
        if (!others["guard_stone"].transform.Find("new")) Mesh(Child(others["guard_stone"], "new"), "guard_stone");

        // Metal looks of the items that the pendant's parts take their materials from.
        if (!items.ContainsKey("SpearBronze"))
            Item("SpearBronze", "$item_spear_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 0, 1.5f);
        Look("Iron", "iron_d");
        Look("BlackMetal", "blackmetal_d");
        Look("SpearBronze", "BronzeSpear_d");
        Transform bow = items["CrossbowArbalest"].transform;
        if (!bow.Find("attach/Unloaded"))
            Mesh(Child(Child(bow.gameObject, "attach"), "Unloaded"), "Arbalest_unloaded");
        Look(bow.Find("attach/Unloaded").gameObject, "Arbalest_d");

        // The lore stone as the game's asset bundle holds it: two full-detail parts and a lower level of detail.
        var stone = new GameObject("RuneStone_Boars");
        stone.transform.SetParent(root, false);
        Object.DontDestroyOnLoad(stone);
        stone.hideFlags = HideFlags.HideAndDontSave;
        Renderer body = Part(stone, "RuneStone", new Vector3(0f, 1.5f, 0f), new Vector3(1.4f, 3f, 0.6f), Lit("stone_boulder", "stone_boulder_d"));
        Material glyphs = Lit("runestone_runes", "runestone_d");
        glyphs.SetTexture("_EmissionMap", new Texture2D(4, 4) { name = "runestone_runes_e" });
        glyphs.SetColor("_EmissionColor", new Color(0.9f, 0.75f, 0.3f) * 2f);
        Renderer runes = Part(stone, "RuneStone_runes", new Vector3(0f, 1.6f, 0.31f), new Vector3(1f, 2f, 0.02f), glyphs);
        Renderer low = Part(stone, "RuneStone_lod1", new Vector3(0f, 1.5f, 0f), new Vector3(1.4f, 3f, 0.6f), Lit("stone_boulder", "stone_boulder_d"));
        stone.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, new[] { body, runes }), new LOD(0.02f, new Renderer[] { low }) });
        stone.AddComponent<BoxCollider>().size = new Vector3(1.4f, 3f, 0.6f);
        Runtime.Register(LoreStonePath, stone);

        // A raid of the Black Forest alone, which a rune in the Meadows cannot start.
        RandomEvent trolls = Raid("foresttrolls", "$event_foresttrolls", ("Troll", 1, 2, 2));
        trolls.m_biome = Heightmap.Biome.BlackForest;
        raids.Add(trolls);
    }

    static void Look(string item, string texture) => Look(items[item].GetComponentInChildren<MeshRenderer>(true).gameObject, texture);

    static void Look(GameObject holder, string texture)
    {
        MeshRenderer renderer = holder.GetComponent<MeshRenderer>();
        if (!renderer.sharedMaterial) renderer.sharedMaterial = Lit(texture.Replace("_d", ""), texture);
    }

    static Material Lit(string name, string texture) =>
        new Material(Shader.Find("Custom/Piece")) { name = name, mainTexture = new Texture2D(4, 4) { name = texture } };

    static Renderer Part(GameObject parent, string name, Vector3 at, Vector3 size, Material material)
    {
        GameObject part = Child(parent, name);
        part.transform.localPosition = at;
        part.AddComponent<MeshFilter>().sharedMesh = UnityEngine.Mesh.Box(name, size);
        MeshRenderer renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }
}
