/*
 * Enlarges the container panel when an open container whose prefab name has the storage prefix
 * holds more rows than the viewport shows, and puts the stock layout back otherwise. The Harmony
 * postfix keeps one Layout per InventoryGui. Layout saves each RectTransform it touches as a
 * RectState before changing it, so Restore can undo the change exactly. Resize first restores,
 * then grows the panel, viewport and grid downward by the missing height and turns off scrolling.
 * It then shrinks the panel to fit the canvas if needed, pins its top-left corner back in place
 * and lines both buttons up with the title.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValreFen;

/// <summary>
/// Runs after every UpdateContainer call. Only containers whose prefab name starts with
/// "zaldarex_storage_" get the taller grid, and every other case puts the stock layout back.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
internal static class StorageGridLayout
{
    /// <summary>
    /// Keyed weakly on the GUI instance, so a Layout lives only as long as its InventoryGui and the
    /// static table never keeps a destroyed GUI alive.
    /// </summary>
    private static readonly ConditionalWeakTable<InventoryGui, Layout> Views = new();

    /// <summary>
    /// Harmony fills ___m_currentContainer from the private field of the same name.
    /// </summary>
    private static void Postfix(InventoryGui __instance, Container ___m_currentContainer)
    {
        InventoryGrid grid = __instance.ContainerGrid;
        RectTransform panel = __instance.m_container;
        if (!grid || !panel)
        {
            return;
        }

        // A hidden panel, no container, or a container without the prefix ends any enlargement.
        // Restore does nothing if nothing was resized.
        if (!panel.gameObject.activeInHierarchy || !___m_currentContainer ||
            !Utils.GetPrefabName(___m_currentContainer.gameObject)
                .StartsWith("zaldarex_storage_", StringComparison.Ordinal))
        {
            if (Views.TryGetValue(__instance, out Layout existing))
            {
                existing.Restore(grid);
            }

            return;
        }

        // Skips while the grid still shows a different inventory, so the layout is never sized
        // against the wrong contents.
        if (grid.GetInventory() != ___m_currentContainer.GetInventory())
        {
            return;
        }

        // Created on the first matching container and reused afterwards.
        Layout view = Views.GetValue(__instance, _ => new Layout(__instance, grid));
        view.Resize(grid, ___m_currentContainer.GetInventory().GetHeight());
    }

    /// <summary>
    /// Holds the three properties that Resize, FitViewport and AlignHeader change: size, anchored
    /// position and scale.
    /// </summary>
    private readonly struct RectState
    {
        private readonly Vector2 size;
        private readonly Vector3 position;
        private readonly Vector3 scale;

        public RectState(RectTransform rect)
        {
            size = rect.sizeDelta;
            position = rect.anchoredPosition3D;
            scale = rect.localScale;
        }

        internal void Restore(RectTransform rect)
        {
            rect.sizeDelta = size;
            rect.anchoredPosition3D = position;
            rect.localScale = scale;
        }
    }

    private sealed class Layout
    {
        private readonly RectTransform panel;
        private readonly RectTransform viewport;
        private readonly RectTransform gridRect;
        private readonly RectTransform title;
        private readonly RectTransform takeAll;
        private readonly RectTransform placeStacks;
        private readonly ScrollRect scroll;
        private readonly RectTransform canvas;
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills bottom-left, top-left, top-right and
        /// bottom-right, so index 1 is top-left and index 0 is bottom-left.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private RectState originalPanel;
        private RectState originalViewport;
        private RectState originalGrid;
        private RectState originalTakeAll;
        private RectState originalPlaceStacks;
        private bool vertical;
        private bool scrollbarVisible;
        /// <summary>
        /// Row count the current enlargement was made for; zero means the stock layout is in place.
        /// </summary>
        private int rows;
        /// <summary>
        /// Screen size at the last resize, so a resolution change forces a new fit against the
        /// canvas.
        /// </summary>
        private int screenWidth;
        private int screenHeight;

        internal Layout(InventoryGui gui, InventoryGrid grid)
        {
            panel = gui.m_container;
            title = gui.m_containerName.rectTransform;
            takeAll = (RectTransform)gui.m_takeAllButton.transform;
            placeStacks = (RectTransform)gui.m_stackAllButton.transform;
            gridRect = (RectTransform)grid.transform;
            scroll = grid.m_gridRoot.GetComponentInParent<ScrollRect>();
            // Without a ScrollRect viewport, the grid rect serves as the viewport. This is why
            // Resize sizes gridRect separately only when the two differ.
            viewport = scroll && scroll.viewport ? scroll.viewport : gridRect;
            // Root canvas used as the common space for the fit check; when there is none,
            // FitViewport only repositions the panel.
            canvas = panel.GetComponentInParent<Canvas>()?.rootCanvas.transform as RectTransform;
        }

        internal void Resize(InventoryGrid grid, int height)
        {
            if (rows == height && screenWidth == Screen.width && screenHeight == Screen.height)
            {
                return;
            }

            // Restoring first means the snapshots and the viewport height read below are always
            // stock values, never an earlier enlargement.
            Restore(grid);
            // Height the rows need. With 8 rows and an element space of 70 that is 560; against a
            // 280-high viewport the panel grows by 560 - 280 + 8 = 288.
            float required = height * grid.m_elementSpace;
            float original = viewport.rect.height;
            // Rows already fit, within a small float tolerance. The stock layout stays and rows
            // remains zero, so the check runs again on the next call.
            if (required <= original + .05f)
            {
                return;
            }

            originalPanel = new RectState(panel);
            originalViewport = new RectState(viewport);
            originalGrid = new RectState(gridRect);
            originalTakeAll = new RectState(takeAll);
            originalPlaceStacks = new RectState(placeStacks);
            vertical = scroll && scroll.vertical;
            scrollbarVisible = grid.m_scrollbar && grid.m_scrollbar.gameObject.activeSelf;
            rows = height;
            screenWidth = Screen.width;
            screenHeight = Screen.height;
            // The top-left corner is recorded before any size change, so FitViewport can move the
            // panel back to it and all growth goes downward.
            panel.GetWorldCorners(corners);
            Vector3 topLeft = corners[1];
            float grow = required - original + 8f;
            // Read before the viewport is resized, since the grid may follow its parent's size.
            float gridHeight = gridRect.rect.height;
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, panel.rect.height + grow);
            viewport.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, original + grow);
            if (gridRect != viewport)
            {
                gridRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, gridHeight + grow);
            }

            // Every row is now visible, so vertical scrolling and leftover scroll motion are
            // switched off. The earlier settings were saved above for Restore.
            if (scroll)
            {
                scroll.StopMovement();
                scroll.vertical = false;
            }

            if (grid.m_scrollbar)
            {
                grid.m_scrollbar.gameObject.SetActive(false);
            }

            grid.ResetView();
            FitViewport(topLeft, grid.m_gridRoot);
            AlignHeader(takeAll);
            AlignHeader(placeStacks);
        }

        private void AlignHeader(RectTransform button)
        {
            // Works in the panel's local space, so the title's height matches whatever scale
            // FitViewport applied; only y changes.
            Vector3 local = panel.InverseTransformPoint(button.position);
            local.y = panel.InverseTransformPoint(title.position).y;
            button.position = panel.TransformPoint(local);
        }

        private void FitViewport(Vector3 topLeft, RectTransform content)
        {
            if (canvas)
            {
                // Room from the recorded top-left corner down to the canvas bottom, less a 44-unit
                // margin.
                float topLimit = canvas.InverseTransformPoint(topLeft).y - canvas.rect.yMin - 44f;
                panel.GetWorldCorners(corners);
                float panelTop = canvas.InverseTransformPoint(corners[1]).y;
                float panelBottom = canvas.InverseTransformPoint(corners[0]).y;
                viewport.GetWorldCorners(corners);
                // The lowest bottom edge among panel, viewport and grid content gives the full
                // height the enlarged panel spans.
                panelBottom = Mathf.Min(panelBottom, canvas.InverseTransformPoint(corners[0]).y);
                content.GetWorldCorners(corners);
                panelBottom = Mathf.Min(panelBottom, canvas.InverseTransformPoint(corners[0]).y);
                float desired = panelTop - panelBottom;
                // If the panel is too tall, it is scaled by the ratio: a desired 800 against a
                // limit of 600 gives 0.75. A limit of zero or less leaves the scale alone.
                if (topLimit > 0f && desired > topLimit)
                {
                    panel.localScale *= topLimit / desired;
                }
            }

            // Resizing or scaling around the pivot moves the corner, so the panel is shifted until
            // its top-left matches the recorded point.
            panel.GetWorldCorners(corners);
            panel.position += topLeft - corners[1];
        }

        internal void Restore(InventoryGrid grid)
        {
            // Nothing was enlarged, so the snapshots must not be applied.
            if (rows == 0)
            {
                return;
            }

            // Cleared first so a later Resize with the same row count does not treat the stock
            // layout as already fitted.
            rows = 0;
            originalPanel.Restore(panel);
            originalViewport.Restore(viewport);
            originalGrid.Restore(gridRect);
            originalTakeAll.Restore(takeAll);
            originalPlaceStacks.Restore(placeStacks);
            if (scroll)
            {
                scroll.vertical = vertical;
            }

            if (grid.m_scrollbar)
            {
                grid.m_scrollbar.gameObject.SetActive(scrollbarVisible);
            }

            grid.ResetView();
        }
    }
}
