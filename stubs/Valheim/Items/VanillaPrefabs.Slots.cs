// Stand-in for Valheim's vanilla prefabs used by the dedicated slots and the Dvergr workshop: the player's grave, the Dverger's idle voice and the trader Haldor.
using System.Collections.Generic;
using UnityEngine;

static partial class VanillaPrefabs
{
    static partial void BuildSlots()
    {
        GameObject grave = Net("Player_tombstone");
        grave.GetComponent<ZNetView>().m_persistent = true;
        Container box = grave.AddComponent<Container>();
        box.m_name = "$piece_tombstone";
        box.m_width = 8;
        box.m_height = 4;
        grave.AddComponent<TombStone>();
        others["Player"].GetComponent<Player>().m_tombstone = grave;

        // The Dverger's idle voice: a sound effect (silent here).
        GameObject voice = Child(root.gameObject, "sfx_dverger_vo_idle");
        voice.AddComponent<AudioSource>();
        voice.AddComponent<ZSFX>();
        others["Dverger"].GetComponent<MonsterAI>().m_idleSound.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = voice } };

        // Haldor, the Black Forest trader: sells for Coins and buys valuables.
        Trader haldor = Net("Haldor").AddComponent<Trader>();
        haldor.m_name = "$npc_haldor";
        haldor.m_items = new List<Trader.TradeItem>
        {
            new Trader.TradeItem { m_prefab = Drop("FishingRod"), m_price = 350, m_name = "$item_fishingrod" },
            new Trader.TradeItem { m_prefab = Drop("BeltStrength"), m_price = 950, m_name = "$item_beltstrength", m_requiredGlobalKey = "defeated_bonemass" },
        };
    }
}
