// Stand-in for Valheim's vanilla content that station filling, the wisp, farming and hauling use: station use points, the Wisplight and the scythe.
using UnityEngine;

static partial class VanillaPrefabs
{
    static partial void BuildStations()
    {
        // The use points sit apart on the station's front (local -z), as on the game's models, so a player facing
        // a station hovers the nearest one.
        Place(others["smelter"].GetComponent<Smelter>().m_addOreSwitch, new Vector3(-0.5f, 1.5f, -1f));
        Place(others["smelter"].GetComponent<Smelter>().m_addWoodSwitch, new Vector3(0.5f, 0.3f, -1f));
        Place(others["charcoal_kiln"].GetComponent<Smelter>().m_addOreSwitch, new Vector3(0f, 1f, -1f));
        Place(others["piece_cookingstation"].GetComponent<CookingStation>().m_addFoodSwitch, new Vector3(0f, 0.8f, -0.5f));
        Place(others["piece_shieldgenerator"].GetComponent<ShieldGenerator>().m_addFuelSwitch, new Vector3(0f, 1f, -1f));

        // The Wisplight: a utility item whose equip effect carries a ball with a mist-clearing force field.
        GameObject ball = new GameObject("demister_ball");
        ball.transform.SetParent(root, false);
        ParticleSystemForceField field = Child(ball, "effects").AddComponent<ParticleSystemForceField>();
        field.endRange = 6f;
        field.gameObject.AddComponent<Demister>().m_forceField = field;
        SE_Demister wisp = ScriptableObject.CreateInstance<SE_Demister>();
        wisp.name = "Demister";
        wisp.m_name = "$item_demister";
        wisp.m_ballPrefab = ball;
        Item("Demister", "$item_demister", ItemDrop.ItemData.ItemType.Utility, 1, 0, 0.5f).m_itemData.m_shared.m_equipStatusEffect = wisp;

        // The scythe: a two-handed farming tool whose swing harvests what grows in its radius.
        ItemDrop.ItemData.SharedData scythe = Item("Scythe", "$item_scythe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, 0, 3f).m_itemData.m_shared;
        scythe.m_skillType = Skills.SkillType.Farming;
        scythe.m_damages.m_slash = 10f;
        scythe.m_attack.m_attackType = Attack.AttackType.Horizontal;
        scythe.m_attack.m_harvest = true;
        scythe.m_attack.m_harvestRadius = 2.5f;
        scythe.m_attack.m_harvestRadiusMaxLevel = 3.5f;
    }

    static void Place(Switch use, Vector3 local) => use.transform.localPosition = local;
}
