namespace Pelbenia.Core.World;

/// <summary>What runs the module's scripts: the world marks itself with it. Nothing calls through it yet.</summary>
public interface IScriptHost
{
}
