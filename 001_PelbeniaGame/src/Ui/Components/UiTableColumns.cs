using Godot;

namespace Pelbenia.Game.Ui.Components;

/// One row's empires: the columns shared up the whole table as px threaded
/// through the layout that already exists, so every child of a row meets at
/// one boundary. Padding stays relative — it is a margin of the window.
public readonly record struct UiTableColumns(
    float Padding = 22,                // window margin, relative
    int LabelSize = 24, int ValueSize = 24,
    float ValueWidth = 0,              // 0 = three px to the glyph's grain; otherwise the shared boundary
    float DetailWidth = 0,             // 0 = three px; otherwise reserved before the value
    float RightInset = 0,              // one px of taper between the value and the right edge of a plain
                                        //   table, so the right column is outlined like every other enclosure
                                        //   here instead of meeting the window in the same unbroken steel.
                                        //   Turned column tables carry their own symmetric outer gap and inner
                                        //   margin instead.
    HorizontalAlignment ValueAlign = HorizontalAlignment.Right);
    // Left: a value column is inside the enclosure, and Left meets it hard
    //   against its border.
    // Right: the index's own column sits against the window's edge like a
    //   counter's, and its values read like one.
