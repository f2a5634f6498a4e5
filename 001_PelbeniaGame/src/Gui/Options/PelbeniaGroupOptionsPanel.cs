using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;
using Pelbenia.Game.Rendering;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// One group's lower option sub-panel: each titled section shows a heading line then
/// its rows, and a section without a title shows its rows alone. Choice settings
/// cycle on the row's left/right control, and shadow detail is a cyclable row as well.
/// </summary>
public sealed class PelbeniaGroupOptionsPanel : CheckListPanel
{
    private PelbeniaOptionGroup _group;

    public PelbeniaGroupOptionsPanel(PelbeniaOptionGroup group) => _group = group;

    public PelbeniaOptionGroup Group => _group;

    protected override IReadOnlyList<Row> CreateRows()
    {
        var rows = new List<Row>();
        foreach (var section in _group.Sections)
        {
            if (section.Title is { } title)
            {
                // The heading uses DisplayTitle when set, else the raw Title; untitled sections
                // add no heading line.
                rows.Add(HeadingRow(Fit(() => section.DisplayTitle ?? title)));
            }
            foreach (var key in section.Keys)
            {
                rows.Add(RowOf(key));
            }
        }
        return rows;
    }

    private Row RowOf(OptionKey key)
    {
        var label = Fit(() => key.DisplayLabel);
        // The row stays visible but disabled, and its description is replaced by the unavailable
        // notice.
        var unavailable = RenderPath.Unavailable(key); // greyed when the renderer lacks the feature
        Func<string> description = unavailable ? () => Fit(() => Strings.T("options.common.unavailable_renderer")) : () => Fit(() => OptionsHubs.PelbeniaSwitchDescription(key));
        return RowFor(key, label, description) with { Disabled = unavailable };
    }

    private Row RowFor(OptionKey key, string label, Func<string> description)
    {
        if (key == OptionsSchema.ShadowStyle)
        {
            return new Row(label, description,
                Get: () => Options.Graphics.ShadowsLevel != ShadowsLevel.Off,
                Set: _ => { },
                Value: () => Fit(() => ShadowsLevels.DisplayName(Options.Graphics.ShadowsLevel)),
                Step: step => Options.Graphics.ShadowsLevel = (ShadowsLevel)(((int)Options.Graphics.ShadowsLevel + Math.Sign(step) + 4) % 4));
        }
        // Without choices a row is a plain toggle; with choices its Set does nothing and only Step
        // changes the value.
        return key.Choices == null
            ? new Row(label, description, Get: () => Options.Pelbenia.Get(key), Set: on => Options.Pelbenia.Set(key, on))
            : new Row(label, description, Get: () => Options.Pelbenia.Get(key), Set: _ => { },
                Value: () => Fit(() => key.DisplayChoice(Options.Pelbenia.GetChoice(key))),
                Step: step => Options.Pelbenia.StepChoice(key, step));
    }

    protected override void Build()
    {
        base.Build();
        if (Find("LBL_TITLE") is { } title)
        {
            // Runs after base.Build so this title is the one that stays.
            title.Text = Fit(() => _group.DisplayLabel); // the group's own name as the panel title
        }
    }

    protected override void Default() => Options.Pelbenia.SetDefaults(_group);
}
