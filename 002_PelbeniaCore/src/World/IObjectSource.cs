namespace Pelbenia.Core.World;

/// <summary>What hands out the module's objects by id: the world marks itself with it. Nothing calls through it yet.</summary>
public interface IObjectSource
{
}
