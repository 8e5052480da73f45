/*
 * Positions OnGUI labels so they stay inside a bounds rect and do not overlap each other or
 * blocked areas. Both resolve methods sort a copy of the list by descending priority, then
 * ascending order, and place labels greedily. Each placed label's padded rect is added to the
 * occupied set, so earlier labels win conflicts. Resolve searches outward in rings around the
 * anchor when the anchor spot is taken. ResolveStableSlots only tries the clamped anchor and hides
 * the label otherwise. Results are written back into each Item's rect and visible fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Overlay label placement for OnGUI. Labels are placed in priority order,
/// skipping rects that are already occupied.
/// </summary>
public static class ScreenLabelLayout
{
    /// <summary>
    /// A placement request and its result. anchorRect is the wanted position and size. rect and
    /// visible are outputs of the resolve methods. A higher priority is placed first, and order
    /// breaks ties.
    /// </summary>
    public sealed class Item
    {
        public string layerKey;
        public string text;
        public Color color;
        public Rect anchorRect;
        public Rect rect;
        public int priority;
        public int order;
        public int stableSlotIndex;
        public bool visible = true;
    }

    public static void Resolve(
        List<Item> labels,
        Rect bounds,
        IList<Rect> blockedRects = null,
        float padding = 4f,
        int maxSearchRings = 7)
    {
        if (labels == null || labels.Count == 0) return;

        var sorted = new List<Item>(labels);
        // Sorting a copy leaves the caller's list order untouched. Null entries sort to the end.
        sorted.Sort((a, b) =>
        {
            if (a == null || b == null) return (a == null ? 1 : 0) - (b == null ? 1 : 0);
            int c = b.priority.CompareTo(a.priority);
            if (c != 0) return c;
            return a.order.CompareTo(b.order);
        });

        // Occupied rects are stored already inflated, and IsFree inflates the candidate as well.
        // Two labels therefore end up at least 2 × padding apart.
        var occupied = new List<Rect>();
        if (blockedRects != null)
        {
            for (int i = 0; i < blockedRects.Count; i++)
                occupied.Add(Inflate(blockedRects[i], padding));
        }

        for (int i = 0; i < sorted.Count; i++)
        {
            var item = sorted[i];
            // Null items and items with empty text are skipped without any change, so they keep
            // whatever rect and visible values they had before.
            if (item == null || string.IsNullOrEmpty(item.text)) continue;

            Rect finalRect;
            if (TryPlace(item.anchorRect, bounds, occupied, padding, maxSearchRings, out finalRect))
            {
                item.rect = finalRect;
                item.visible = true;
                occupied.Add(Inflate(finalRect, padding));
            }
            else
            {
                item.visible = false;
            }
        }
    }

    /// <summary>
    /// Places each label only at its anchor, clamped into bounds, with no search. A label either
    /// appears where it was anchored or is hidden.
    /// </summary>
    public static void ResolveStableSlots(
        List<Item> labels,
        Rect bounds,
        IList<Rect> blockedRects = null,
        float padding = 4f)
    {
        if (labels == null || labels.Count == 0) return;

        var sorted = new List<Item>(labels);
        sorted.Sort((a, b) =>
        {
            if (a == null || b == null) return (a == null ? 1 : 0) - (b == null ? 1 : 0);
            int c = b.priority.CompareTo(a.priority);
            if (c != 0) return c;
            return a.order.CompareTo(b.order);
        });

        var occupied = new List<Rect>();
        if (blockedRects != null)
        {
            for (int i = 0; i < blockedRects.Count; i++)
                occupied.Add(Inflate(blockedRects[i], padding));
        }

        for (int i = 0; i < sorted.Count; i++)
        {
            var item = sorted[i];
            if (item == null || string.IsNullOrEmpty(item.text)) continue;

            Rect rect = ClampToBounds(item.anchorRect, bounds);
            if (IsFree(rect, bounds, occupied, padding))
            {
                item.rect = rect;
                item.visible = true;
                occupied.Add(Inflate(rect, padding));
            }
            else
            {
                item.visible = false;
            }
        }
    }

    /// <summary>
    /// Tries the clamped anchor first. It then tries square rings of offsets: ring r holds the 8r
    /// grid cells whose larger offset equals r. Horizontal steps are max(32, width / 4) and
    /// vertical steps are max(22, height + padding). For a 120×18 anchor with padding 4, that is 32
    /// by 22. Each candidate is clamped into bounds before testing. On failure, placed is the
    /// clamped anchor and the method returns false.
    /// </summary>
    private static bool TryPlace(
        Rect anchor,
        Rect bounds,
        List<Rect> occupied,
        float padding,
        int maxSearchRings,
        out Rect placed)
    {
        Rect clamped = ClampToBounds(anchor, bounds);
        if (IsFree(clamped, bounds, occupied, padding))
        {
            placed = clamped;
            return true;
        }

        float stepX = Mathf.Max(32f, anchor.width * 0.25f);
        float stepY = Mathf.Max(22f, anchor.height + padding);

        for (int ring = 1; ring <= maxSearchRings; ring++)
        {
            for (int oy = -ring; oy <= ring; oy++)
            {
                for (int ox = -ring; ox <= ring; ox++)
                {
                    // Skips inner cells, which were already tried in earlier rings.
                    if (Mathf.Abs(ox) != ring && Mathf.Abs(oy) != ring) continue;

                    Rect candidate = new Rect(
                        anchor.x + ox * stepX,
                        anchor.y + oy * stepY,
                        anchor.width,
                        anchor.height);
                    candidate = ClampToBounds(candidate, bounds);

                    if (IsFree(candidate, bounds, occupied, padding))
                    {
                        placed = candidate;
                        return true;
                    }
                }
            }
        }

        placed = clamped;
        return false;
    }

    /// <summary>
    /// A rect is free only if it lies fully inside bounds and its padded rect overlaps no occupied
    /// rect. Because ClampToBounds pins oversized rects to the min edge, a label larger than bounds
    /// is never free.
    /// </summary>
    private static bool IsFree(Rect rect, Rect bounds, List<Rect> occupied, float padding)
    {
        if (rect.xMin < bounds.xMin || rect.xMax > bounds.xMax ||
            rect.yMin < bounds.yMin || rect.yMax > bounds.yMax)
        {
            return false;
        }

        Rect pad = Inflate(rect, padding);
        for (int i = 0; i < occupied.Count; i++)
        {
            if (pad.Overlaps(occupied[i])) return false;
        }

        return true;
    }

    private static Rect ClampToBounds(Rect rect, Rect bounds)
    {
        // Max keeps the clamp range valid when the rect is wider or taller than bounds. The rect
        // then starts at the min edge.
        float x = Mathf.Clamp(rect.x, bounds.xMin, Mathf.Max(bounds.xMin, bounds.xMax - rect.width));
        float y = Mathf.Clamp(rect.y, bounds.yMin, Mathf.Max(bounds.yMin, bounds.yMax - rect.height));
        return new Rect(x, y, rect.width, rect.height);
    }

    private static Rect Inflate(Rect rect, float amount)
    {
        return new Rect(rect.x - amount, rect.y - amount, rect.width + amount * 2f, rect.height + amount * 2f);
    }
}
