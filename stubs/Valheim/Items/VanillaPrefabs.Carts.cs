// Stand-in for Valheim's vanilla content that the crafting carts and the gyrocopter read: item materials with their named textures, the smelter's body and burn loop, the player's transform sync.
using UnityEngine;

static partial class VanillaPrefabs
{
    static partial void BuildCarts()
    {
        foreach (string name in new[] { "SpearFlint", "SpearBronze", "KnifeSilver" })
            if (!items.ContainsKey(name)) Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 0, 1.5f);
        // Item, texture names on its model's material (the first is the main texture).
        Surface("SpearFlint", "Planks1c", "flint");
        Surface("SpearBronze", "BronzeSpear_d");
        Surface("KnifeSilver", "silverknife_d");
        Surface("LeatherScraps", "leatherscraps_d");
        Surface("BlackMetal", "blackmetal_d");
        Surface("BlackMarble", "marble_item_d");
        Surface("Blackwood", "blackwood_d");
        Surface("Iron", "iron_d");
        Surface("CookedMeat", "cookedmeat_d");
        GameObject arbalest = items["CrossbowArbalest"];
        GameObject unloaded = Mesh(Child(Child(arbalest, "attach"), "Unloaded"), "Arbalest_unloaded");
        unloaded.GetComponent<MeshRenderer>().sharedMaterial = Surface("Arbalest_d");

        // The smelter's stone body (outside its lit part) and the looping burn sound of its lit part, blank.
        GameObject body = Child(others["smelter"], "smelter_body");
        body.AddComponent<MeshFilter>().sharedMesh = UnityEngine.Mesh.Box("smelter_body", new Vector3(1.6f, 2.4f, 1.6f));
        body.AddComponent<MeshRenderer>().sharedMaterial = Surface("smelter_d");
        AudioSource burn = others["smelter"].GetComponent<Smelter>().m_enabledObject.AddComponent<AudioSource>();
        burn.clip = AudioClip.Create("sfx_smelter_burn_loop", 22050, 1, 22050, false);
        burn.loop = true;

        // Players sync their position to their ZDO, as the game's player prefab does.
        if (!others["Player"].GetComponent<ZSyncTransform>()) others["Player"].AddComponent<ZSyncTransform>();
    }

    static Material Surface(string texture)
    {
        var material = new Material(Shader.Find("Standard")) { name = texture + "_mat" };
        material.mainTexture = new Texture2D(4, 4) { name = texture };
        return material;
    }

    static void Surface(string item, params string[] textures)
    {
        GameObject model = items[item].transform.Find("model").gameObject;
        var materials = new Material[textures.Length];
        for (int i = 0; i < textures.Length; i++) materials[i] = Surface(textures[i]);
        model.GetComponent<MeshRenderer>().sharedMaterials = materials;
    }
}
