using Godot;
using System;
using System.Collections.Generic;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Полоса подсказок внизу окна. Нижний контент окна перекладывается на высоту
/// полосы, так полоса ничего не закрывает.
/// </summary>
public sealed class UiHintsFooter
{
    /// <summary>Отступ полосы сверху и снизу.</summary>
    public const float Padding = 14f;

    /// <summary>Высота, до которой ребёнок окна считается линией.</summary>
    private const float RuleHeight = 4f;

    /// <summary>Допуск при сравнении нижнего края детей с нижним краем контента.</summary>
    private const float Tolerance = 2f;

    private readonly Control _box;
    private readonly UiPromptBar _bar;
    private readonly float _height;
    private readonly float _contentBottom;
    private readonly List<(Control Node, float Top, float Bottom, bool Move)> _parts = [];

    /// <summary>Высота полосы под подсказки окна.</summary>
    public static float Band(UiPromptBar bar)
        => (bar == null ? 0f : MathF.Ceiling(bar.GetCombinedMinimumSize().Y)) + Padding * 2f;

    /// <summary>
    /// Как Band, но не больше fullBand.
    /// </summary>
    public static float Band(UiPromptBar bar, float fullBand) => MathF.Min(Band(bar), fullBand);

    private UiHintsFooter(Control window, Control box, UiPromptBar bar, float contentBottom)
    {
        _box = box;
        _bar = bar;
        // The window height is read once from its offsets; later resizes of the window are not
        // picked up.
        _height = window.OffsetBottom - window.OffsetTop;
        _contentBottom = contentBottom;
    }

    /// <summary>Текущая высота полосы.</summary>
    public float Height { get; private set; }

    /// <summary>На сколько сдвинут нижний край контента относительно его места в scene.</summary>
    public float Grow { get; private set; }

    /// <summary>Нижний край контента после перекладки, в координатах окна.</summary>
    public float ContentBottom => _contentBottom + Grow;

    /// <summary>После каждой перекладки контента.</summary>
    public event Action Laid;

    /// <summary>
    /// Включает подсказки в окно. Перекладываются дети окна, прикреплённые к верху
    /// и доходящие до нижнего края контента; own исключает детей из перекладки,
    /// move сдвигает их целиком.
    /// </summary>
    public static UiHintsFooter Attach(Control window, Control box, UiPromptBar bar,
        Control[] move = null, Control[] own = null)
    {
        // Content bottom is the lowest bottom among top-anchored children other than the hint box;
        // with none it stays 0.
        float contentBottom = 0f;
        for (int i = 0; i < window.GetChildCount(); i++)
        {
            if (window.GetChild(i) is Control child && child != box && FromTop(child))
            {
                contentBottom = MathF.Max(contentBottom, child.OffsetBottom);
            }
        }

        UiHintsFooter footer = new(window, box, bar, contentBottom);
        for (int i = 0; i < window.GetChildCount(); i++)
        {
            // Only children reaching within Tolerance of the content bottom are laid out; higher
            // ones keep their place.
            if (window.GetChild(i) is not Control child || child == box || !FromTop(child)
                || child.OffsetBottom < contentBottom - Tolerance)
            {
                continue;
            }
            if (own != null && Array.IndexOf(own, child) >= 0)
            {
                continue;
            }

            // Линии и перечисленные в move сдвигаются целиком, остальное
            // растягивается по нижнему краю.
            bool shiftsWhole = child.OffsetBottom - child.OffsetTop <= RuleHeight
                              || move != null && Array.IndexOf(move, child) >= 0;
            // Original offsets are kept so every Lay starts from scene positions and shifts never
            // add up.
            footer._parts.Add((child, child.OffsetTop, child.OffsetBottom, shiftsWhole));
        }

        // The bar's size can change with its hints, so the layout is redone each time.
        bar.MinimumSizeChanged += footer.Lay;
        footer.Lay();
        return footer;
    }

    private static bool FromTop(Control c) => c.AnchorTop == 0f && c.AnchorBottom == 0f;

    private void Lay()
    {
        // The band is capped by the space under the content, so Grow is never positive: content
        // only shrinks or moves up, never past the window bottom.
        float height = Band(_bar, _height - _contentBottom);
        Height = height;
        // Example: height 400, content bottom 380, band 50 gives Height 20 when capped; uncapped
        // band 30 gives Grow -10.
        Grow = _height - _contentBottom - height;
        foreach ((Control node, float top, float bottom, bool move) in _parts)
        {
            node.OffsetTop = move ? top + Grow : top;
            node.OffsetBottom = bottom + Grow;
        }

        // The hint box fills the band at the window bottom.
        _box.OffsetTop = _height - height;
        _box.OffsetBottom = _height;
        Laid?.Invoke();
    }
}
