/*
 * Keeps a reusable pool of rendering-server canvas items under an owner, each clipped to its own
 * rectangle, for drawing boxes. Begin clears every pooled item and rewinds the cursor, so it must
 * run before each draw pass. Each Box call then takes the next item and creates one when the pool
 * runs out. Items are kept across passes until Free releases them.
 */
using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game.Ui.Components;

public sealed class UiClipLayers(CanvasItem owner)
{
    readonly List<Rid> _items = [];
    int _used;
    Transform2D _transform = Transform2D.Identity;

    public void Begin(UiDraw d)
    {
        foreach (var item in _items)
            RenderingServer.CanvasItemClear(item);
        _used = 0;
        // This cancels the draw scale: a Scale of 2 gives a 0.5 transform.
        _transform = Transform2D.Identity.Scaled(new Vector2(1 / d.Scale, 1 / d.Scale));
    }

    public void Box(Rect2 clip, Rect2 rect, Color fill, Color border, int stroke,
        float tl, float tr, float br, float bl)
    {
        // An empty clip returns early and uses no pooled item.
        if (clip.Size.X <= 0 || clip.Size.Y <= 0) return;
        UiDraw.Box(Next(clip), rect, fill, border, stroke, tl, tr, br, bl);
    }

    Rid Next(Rect2 clip)
    {
        if (_used == _items.Count) CreateItem();
        var item = _items[_used++];
        RenderingServer.CanvasItemSetCustomRect(item, true, clip);
        RenderingServer.CanvasItemSetClip(item, true);
        RenderingServer.CanvasItemSetTransform(item, _transform);
        return item;
    }

    void CreateItem()
    {
        var item = RenderingServer.CanvasItemCreate();
        RenderingServer.CanvasItemSetParent(item, owner.GetCanvasItem());
        // The pooled items render beneath the owner's own drawing.
        RenderingServer.CanvasItemSetDrawBehindParent(item, true);
        // The draw index follows creation order, so later boxes in a pass draw above earlier ones.
        RenderingServer.CanvasItemSetDrawIndex(item, _items.Count);
        _items.Add(item);
    }

    public void Free()
    {
        foreach (var item in _items)
            RenderingServer.FreeRid(item);
        _items.Clear();
        _used = 0;
    }
}
