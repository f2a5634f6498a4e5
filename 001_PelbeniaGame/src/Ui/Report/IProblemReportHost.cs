using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.Reports;

namespace Pelbenia.Game.Ui.Report;

/// <summary>
/// What the <see cref="ProblemReportWindow"/> builds a report from: the game data, a save of the running world,
/// the logs and facts of the run, and where a copy goes when nothing is sent.
/// </summary>
public interface IProblemReportHost
{
    GameData? Data { get; }

    /// <summary>Why no save can be made now, or null when one can.</summary>
    string? SaveRefusal();

    /// <summary>Writes a save of the running world into <paramref name="folder"/>; the refusal or error, or null.</summary>
    string? WriteSave(string folder);

    /// <summary>The facts of the run and the files the report takes.</summary>
    (ReportInfo Info, List<ReportSource> Sources) Gather();

    /// <summary>The folder a report's copy is saved in when it isn't sent.</summary>
    string? CopyFolder { get; }

    /// <summary>The base the report's endpoint is read from.</summary>
    string ReportBase { get; }

    /// <summary>Pauses the world while the window is open, and resumes it.</summary>
    void Pause(bool paused);
}
