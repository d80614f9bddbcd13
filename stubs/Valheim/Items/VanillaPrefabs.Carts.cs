// Stand-in for Valheim's vanilla content that the crafting carts and the gyrocopter read: item materials with their named textures.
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
