using System;
using Pelbenia.Core.Game;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Container para filhos em ancoras e offsets (anonimo ou cena). A escala compoe
/// transform sobre os offsets, entao encho a viewport dividido pelo fator —
/// todo filho em offset puro herda o deslocamento. Divide o tamanho sob o viewport:
/// controle que aprendeu o rect da viewport no _Ready estoura o offset da barra
/// de baixo e a tela nao fecha. &lt;see cref="FitTo"/&gt; declara o que as janelas
/// precisam em pixel inteiro a taxa 1; a janela maior, nunca menor que a taxa —
/// em tela pequena estoura a borda.
/// </summary>
public partial class UiRoot : Control
{
    public const float MenuMargin = 20f;

    /// <summary>Fator de escala computado em Fit.</summary>
    public float UiScaleFactor { get; private set; } = 1f;

    Action<OptionKey> _optionChanged;
    GameOptions _options;

    Vector2 _needs;

    public override void _Ready()
    {
        // The root never takes mouse events itself, so clicks reach its children and whatever lies
        // below empty areas.
        MouseFilter = MouseFilterEnum.Ignore;
        GetViewport().SizeChanged += Fit;
        _options = PelbeniaUi.Options;
        if (_options != null)
        {
            _optionChanged = key =>
            {
                // Only the UI scale option triggers a refit; every other option change is ignored
                // here.
                if (key == OptionsSchema.UiScale) Fit();
            };
            _options.Changed += _optionChanged;
        }
        Fit();
    }

    public override void _ExitTree()
    {
        // The viewport can already be gone while leaving the tree, so unsubscribe only when it is
        // still there.
        var vp = GetViewport();
        if (vp != null) vp.SizeChanged -= Fit;
        if (_options != null && _optionChanged != null) _options.Changed -= _optionChanged;
    }

    /// <summary>
    /// O que as janelas precisam em pixel inteiro a taxa 1 — a janela maior, nunca
    /// menor que a taxa, pra não estourar a borda em tela pequena. Setar declara o
    /// que o container precisa; &lt;see cref="FitTo"/&gt; declara das janelas.
    /// </summary>
    public Vector2 Needs
    {
        get => _needs;
        set
        {
            // Setting an equal value does nothing. Outside the tree the value is only stored, and
            // the Fit call in _Ready applies it later.
            if (_needs == value) return;
            _needs = value;
            if (IsInsideTree()) Fit();
        }
    }

    /// <summary>
    /// Declara o que as janelas precisam em pixel inteiro a taxa 1. Pela posição na
    /// janela, a margem que pertence sai sozinha. Informar cobre janelas desenhadas
    /// em código.
    /// </summary>
    public void FitTo(float margin, params Control[] windows) => Needs = NeedsOf(margin, windows);

    /// <summary>
    /// Tamanho em pixel inteiro da taxa 1 que cabe as janelas, da posição <em>nessa</em>
    /// taxa — o que ocupam — mais a folga de <paramref name="margin"/>; em cada
    /// direção, a margem que já sobra não conta. Maior que a tela, a taxa mínima vale.
    /// </summary>
    public static Vector2 NeedsOf(float margin, params Control[] windows)
    {
        float w = 0, h = 0;
        foreach (var f in windows)
        {
            w = MathF.Max(w, Need(f.AnchorLeft, f.AnchorRight, f.OffsetLeft, f.OffsetRight, margin));
            h = MathF.Max(h, Need(f.AnchorTop, f.AnchorBottom, f.OffsetTop, f.OffsetBottom, margin));
        }
        return new(w, h);
    }

    /// <summary>
    /// O que o intervalo [aStart, aEnd] da ancora, com offsets [start, end], precisa
    /// em pixel inteiro a taxa 1. Clamp de pivô cai em ancora sem pivô; janela toda
    /// ocupada, sem margem nenhuma.
    /// </summary>
    static float Need(float aStart, float aEnd, float start, float end, float margin)
    {
        float f = 0;
        // With the left anchor at 0.5, offset -200 and margin 20, the screen must be at least
        // (20+200)/0.5 = 440 wide.
        if (aStart > 0) f = MathF.Max(f, (margin - start) / aStart);
        // This is the same rule measured from the far edge, for anchors short of 1.
        if (aEnd < 1) f = MathF.Max(f, (end + margin) / (1 - aEnd));
        // A stretched window needs room for its offsets. With anchors 0..1 and offsets 10 and -10,
        // the screen must be at least 20 wide.
        if (aEnd > aStart) f = MathF.Max(f, (start - end) / (aEnd - aStart));
        return f;
    }

    void Fit()
    {
        var vp = GetViewport();
        // A zero Needs means nothing was declared, so the default scale is used.
        float s = _needs == Vector2.Zero ? PelbeniaUi.Scale(vp) : PelbeniaUi.FitScale(vp, _needs);
        // A scale of zero or below would break the division below, so the previous layout is kept.
        if (s <= 0) return;
        UiScaleFactor = s;
        var screen = vp.GetVisibleRect().Size;
        Position = Vector2.Zero;
        Scale = new Vector2(s, s);
        // Size is set in unscaled units so the scaled root covers the screen exactly. For example,
        // a 1920 screen at scale 1.5 gives a size of 1280.
        Size = screen / s;
    }
}
