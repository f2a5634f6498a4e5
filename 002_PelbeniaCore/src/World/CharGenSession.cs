using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// One run of character creation apart from its screens: the class selection's portrait draw and
/// highlight, the chosen class's <see cref="NewCharacter"/>, the quick or custom panel with its
/// steps and how far along them the character is, and the portrait and name steps while open.
/// The screens of either interface show it; the rules stay here.
/// </summary>
public sealed class CharGenSession
{
    /// <summary>The quick panel: the class's recommended build, so only the face and the name are asked.</summary>
    public static readonly CharGenStep[] QuickSteps = [CharGenStep.Portrait, CharGenStep.Name, CharGenStep.Play];

    /// <summary>The custom panel: every pick by hand.</summary>
    public static readonly CharGenStep[] CustomSteps =
    [
        CharGenStep.Portrait, CharGenStep.Attributes, CharGenStep.Skills, CharGenStep.Feats,
        CharGenStep.Name, CharGenStep.Play,
    ];

    private readonly GameData _data;
    private readonly Random _random;
    private int _classIndex;

    public CharGenSession(GameData data, Random random)
    {
        _data = data;
        _random = random;
    }

    /// <summary>How far along the panel's steps the character is.</summary>
    public sealed class StepProgress
    {
        /// <summary>The first step not yet done: the only one that opens.</summary>
        public int Step { get; internal set; }
    }

    /// <summary>Each class slot's portrait of the current draw, -1 where its stack was empty.</summary>
    public int[] ClassPortraits { get; private set; } = [];

    /// <summary>Counts the draws, so a screen knows when its figures are stale.</summary>
    public int ClassDraw { get; private set; }

    /// <summary>The class slot under the cursor, -1 for none.</summary>
    public int HighlightedClass { get; private set; }

    /// <summary>The class slot the texts describe: the last one highlighted.</summary>
    public int DescribedClass { get; private set; }

    /// <summary>The character of the chosen class; null until a class is chosen.</summary>
    public NewCharacter? Character { get; private set; }

    public CharGenPanel Panel { get; private set; }

    public StepProgress Progress { get; } = new();

    /// <summary>The open portrait step; null while it is shut.</summary>
    public PortraitChoice? Portrait { get; private set; }

    /// <summary>The open name step; null while it is shut.</summary>
    public NameEntry? Name { get; private set; }

    /// <summary>The panel's steps; none on the quick-or-custom chooser.</summary>
    public CharGenStep[] Steps => Panel switch
    {
        CharGenPanel.Quick => QuickSteps,
        CharGenPanel.Custom => CustomSteps,
        _ => [],
    };

    /// <summary>The quick build has its scores at once; a custom one once its attributes are done.</summary>
    public bool StatsShown => Panel == CharGenPanel.Quick
        || Panel == CharGenPanel.Custom && Progress.Step > Array.IndexOf(CustomSteps, CharGenStep.Attributes);

    /// <summary>A cancel asks first only when a step has been done.</summary>
    public bool CancelAsks => Progress.Step > 0;

    public CharGenStep? StepAt(int index) => index >= 0 && index < Steps.Length ? Steps[index] : null;

    public bool CanOpen(int index) => Character != null && index == Progress.Step && StepAt(index) != null;

    /// <summary>A fresh class selection: a new portrait draw, the first class highlighted, no character.</summary>
    public void OpenClassSelection()
    {
        ClassPortraits = CharacterCreation.DrawPortraits(_data, _random);
        ClassDraw++;
        HighlightedClass = 0;
        DescribedClass = 0;
        Character = null;
        Panel = CharGenPanel.QuickOrCustom;
        Progress.Step = 0;
    }

    /// <summary>Moves the highlight; false when it was there already.</summary>
    public bool HighlightClass(int index)
    {
        if (index == HighlightedClass)
            return false;
        HighlightedClass = index;
        // No highlight leaves the texts on the class last described.
        if (index >= 0)
            DescribedClass = index;
        return true;
    }

    /// <summary>The class slot chosen: a new character with the slot's drawn portrait, on the chooser.</summary>
    public NewCharacter SelectClass(int index)
    {
        _classIndex = index;
        Character = new NewCharacter(_data, CharacterCreation.SlotsFor(_data.Install.Game)[index], ClassPortraits[index]);
        Panel = CharGenPanel.QuickOrCustom;
        Progress.Step = 0;
        return Character;
    }

    /// <summary>Back from the chooser to the class selection: the character is dropped, the draw kept.</summary>
    public void LeaveQuickOrCustom()
    {
        Character = null;
        Panel = CharGenPanel.QuickOrCustom;
        Progress.Step = 0;
    }

    /// <summary>The quick or the custom panel chosen; the quick one takes the class's recommended build.</summary>
    public void BeginPath(CharGenPanel panel)
    {
        Panel = panel;
        Progress.Step = 0;
        if (panel == CharGenPanel.Quick)
            Character?.ApplyQuickTemplate();
    }

    /// <summary>A step's screen closed; an accepted current step lets the next one open. The last
    /// step hands the character over and is never done.</summary>
    public void StepDone(int index, bool accepted)
    {
        if (accepted && index == Progress.Step && index < Steps.Length - 1)
            Progress.Step++;
    }

    /// <summary>
    /// The panel's back: one step back, the attributes' scores undone with everything built on
    /// them when that step opens again; from the first step, back to the chooser.
    /// </summary>
    public CharGenBack Back()
    {
        if (Progress.Step == 0)
        {
            BackToQuickOrCustom();
            return CharGenBack.QuickOrCustom;
        }
        Progress.Step--;
        if (Steps[Progress.Step] != CharGenStep.Attributes)
            return CharGenBack.SteppedBack;
        Character?.Reset();
        return CharGenBack.SteppedBackAndReset;
    }

    /// <summary>The panel cancelled: the chosen class starts over on the chooser.</summary>
    public void BackToQuickOrCustom() => SelectClass(_classIndex);

    public void OpenPortrait() =>
        Portrait = Character is { } character ? new PortraitChoice(_data, character.Gender, character.Portrait) : null;

    /// <summary>The portrait step shut; an accept keeps the portrait stepped to.</summary>
    public void ClosePortrait(bool accepted)
    {
        if (accepted && Character is { } character && Portrait is { Current: >= 0 } choice)
            character.Portrait = choice.Current;
        Portrait = null;
    }

    public void OpenName() =>
        Name = Character is { } character ? new NameEntry(_data, character.Gender, _random, character.Name) : null;

    /// <summary>Keeps the typed name and shuts the step; else the string reference of the refusal.</summary>
    public int? AcceptName()
    {
        if (Name is not { } entry || Character is not { } character)
            return null;
        if (string.IsNullOrWhiteSpace(entry.Text))
            return CharacterCreation.NameRequired;
        character.Name = entry.Text;
        Name = null;
        return null;
    }

    /// <summary>The name step left: the character keeps the name it had.</summary>
    public void CancelName() => Name = null;
}
