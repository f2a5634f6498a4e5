/*
 * An abstract base for custom controls that redraws itself on resize, on transform change and on
 * theme change. It subscribes to UiStyle.Changed only while it is in the tree. When it is deleted
 * it frees its clip layers, which are created lazily on first use. Change assigns a field and
 * queues a redraw only when the value really differs.
 */
using System;
using Godot;

namespace Pelbenia.Game.Ui.Components;

[Tool]
public abstract partial class UiControl : Control
{
    Action _themeChanged;
    UiClipLayers _clipLayers;
    protected UiClipLayers ClipLayers => _clipLayers ??= new UiClipLayers(this);

    /// <summary>
    /// Controls ignore the mouse by default, and subclasses opt in to input.
    /// </summary>
    protected UiControl() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Notification(int what)
    {
        switch (what)
        {
            case (int)NotificationEnterTree:
                // One stored delegate is used both to subscribe and to unsubscribe.
                _themeChanged ??= OnThemeChanged;
                UiStyle.Changed += _themeChanged;
                // This enables the transform notification that the redraw case below handles.
                SetNotifyTransform(true);
                break;
            case (int)NotificationExitTree:
                if (_themeChanged != null) UiStyle.Changed -= _themeChanged;
                break;
            case (int)NotificationPredelete:
                _clipLayers?.Free();
                break;
            case (int)NotificationResized:
            case (int)NotificationTransformChanged:
                QueueRedraw();
                break;
        }
    }

    protected virtual void OnThemeChanged()
    {
        UpdateMinimumSize();
        QueueRedraw();
    }

    protected void Change<T>(ref T field, T value, bool resize = false)
    {
        // An equal value, including null against null, returns early with no resize and no redraw.
        if (Equals(field, value)) return;
        field = value;
        if (resize) UpdateMinimumSize();
        QueueRedraw();
    }
}
