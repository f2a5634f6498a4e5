namespace Pelbenia.Core.Ui;

/// One line of the Credits page: its style and its text.
public readonly record struct CreditsLine(CreditsLineKind Kind, string Text = "");
