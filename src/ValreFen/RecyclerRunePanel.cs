/*
 * Shows a small in-game window for dismantling gear at a recycler rune. Open records the rune and
 * player, lists the player's gear and blocks game input. Update closes the window when the player
 * leaves reach, the feature is turned off or Escape is pressed. OnGUI draws the window scaled and
 * centered. Choosing an item asks RecyclerRune.Preview for a refund and status text; confirming
 * passes that refund to RecyclerRune.Recycle and rebuilds the list after a success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;
using static ItemDrop;
using Object = UnityEngine.Object;

namespace ValreFen
{
    /// <summary>A compact local panel has edit focus without opening the inventory/crafting UI or Jotunn's tabbed panel.</summary>
    internal sealed class RecyclerRunePanel : MonoBehaviour
    {
        /// <summary>
        /// A non-null rune means the panel is open; Close uses it to decide whether there is state
        /// to clear and input to unblock.
        /// </summary>
        private RecyclerRunePiece rune;
        private Player player;
        private ItemData selected;
        private RecyclerRune.Refund refund;
        private string status;
        private Rect window;
        private Vector2 gearScroll, materialsScroll;
        private ItemData[] gear = Array.Empty<ItemData>();

        internal void Open(RecyclerRunePiece source, Player user)
        {
            // Closing first releases any input block from an earlier session before the new one
            // blocks input again.
            Close();
            rune = source; player = user;
            RefreshGear();
            status = gear.Length > 0 ? "Select a piece of gear to preview its refund." : "Your inventory has no gear.";
            window = new Rect(0, 0, 610, 430);
            gearScroll = materialsScroll = Vector2.zero;
            BlockInput(true);
        }
        private void Close()
        {
            if (rune is null) return;
            rune = null; player = null; gear = Array.Empty<ItemData>(); selected = null; refund = null;
            BlockInput(false);
        }
        /// <summary>
        /// When there is no graphics device, the call is skipped.
        /// </summary>
        private static void BlockInput(bool blocked) { if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) GUIManager.BlockInput(blocked); }
        private void OnDisable() => Close();
        private void Update()
        {
            if (rune is not null && (!RunePiece.InReach(player, rune) ||
                !RecyclerRune.Enabled.Value || ZInput.GetKeyDown(KeyCode.Escape))) Close();
        }
        private void OnGUI()
        {
            if (!rune) return;
            Matrix4x4 old = GUI.matrix;
            // The scale fits a 650×470 area and is capped at 1.5. At 1920×1080 it is min(2.95,
            // 2.30) = 2.30, capped to 1.5; at 800×600 it is min(1.23, 1.28) = 1.23.
            float scale = Mathf.Min(Mathf.Min(Screen.width / 650f, Screen.height / 470f), 1.5f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // The center is divided by the scale because GUI.matrix multiplies every coordinate by
            // it.
            window.center = new Vector2(Screen.width / (2f * scale), Screen.height / (2f * scale));
            window = GUI.Window(3600673, window, DrawWindow, "Recycler Rune");
            GUI.matrix = old;
        }
        private void DrawWindow(int id)
        {
            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
            gearScroll = GUILayout.BeginScrollView(gearScroll, GUI.skin.box, GUILayout.Width(285), GUILayout.ExpandHeight(true));
            foreach (ItemData item in gear)
            {
                // A button is disabled for the current selection and for items no longer in the
                // inventory, since the list is only rebuilt after a successful recycle.
                GUI.enabled = item != selected && player.GetInventory().ContainsItem(item);
                if (GUILayout.Button(ItemLabel(item), GUILayout.Height(27)))
                {
                    selected = item;
                    // Preview writes its own status; the confirm prompt replaces it only when a
                    // refund exists.
                    refund = RecyclerRune.Preview(item, out status);
                    materialsScroll = Vector2.zero;
                    if (refund != null) status = "Confirm to dismantle the selected gear.";
                    // The new selection adds labels that this event's layout pass did not count.
                    GUIUtility.ExitGUI();
                }
            }
            GUI.enabled = true;
            GUILayout.EndScrollView();
            materialsScroll = GUILayout.BeginScrollView(materialsScroll, GUI.skin.box, GUILayout.ExpandHeight(true));
            if (selected != null) GUILayout.Label(ItemLabel(selected));
            if (refund != null)
            {
                GUILayout.Space(8);
                foreach (KeyValuePair<ItemDrop, int> material in refund.Materials)
                    GUILayout.Label($"{material.Value} × {Localization.instance.Localize(material.Key.m_itemData.m_shared.m_name)}");
            }
            GUILayout.EndScrollView();
            GUILayout.EndHorizontal();
            GUILayout.Label(status ?? "", GUILayout.Height(40));
            GUILayout.BeginHorizontal();
            GUI.enabled = refund != null;
            // The count appears only when the refund consumes more than one item.
            if (GUILayout.Button(refund?.Consumed > 1 ? $"Recycle {refund.Consumed} items" : "Recycle selected gear", GUILayout.Height(32)))
            {
                // The selection and refund are cleared after every attempt, so a failed recycle
                // needs a fresh selection.
                if (RecyclerRune.Recycle(rune, player, selected, refund, out status)) RefreshGear();
                selected = null; refund = null;
            }
            GUI.enabled = true;
            if (GUILayout.Button("Close", GUILayout.Height(32))) Close();
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Sorting by grid row, then column, lists items in the inventory's reading order.
        /// </summary>
        private void RefreshGear() => gear = player.GetInventory().GetAllItems()
            .Where(RecyclerRune.IsGear).OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToArray();
        private string ItemLabel(ItemData item)
        {
            string label = Localization.instance.Localize(item.m_shared.m_name) + $" · Q{item.m_quality}";
            if (item.m_stack > 1) label += $" · ×{item.m_stack}";
            if (ItemStacks.IsEquipped(player, item)) label += " · Equipped";
            return label;
        }
    }
}
