using Pelbenia.Core.Mods;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// Loads a game model with the active mod edits applied.
/// </summary>
public static class ModelLoader
{
    /// <summary>Null when the mdl doesn't exist; an absent mdx is tolerated.</summary>
    public static MdlModel? Load(ResourceManager resources, string resRef)
    {
        var mdlRef = new ResourceId(resRef, ResourceType.Mdl);
        var mdlData = resources.TryRead(mdlRef);
        if (mdlData is null)
            return null;

        // An absent mdx is read as empty, which leaves every MDX attribute null.
        var mdxData = resources.TryRead(new ResourceId(resRef, ResourceType.Mdx)) ?? [];
        var model = MdlReader.Read(mdlData, mdxData);

        var patcher = resources.Patcher;
        if (patcher is not null && patcher.EditsModel(mdlRef))
        {
            // The vanilla model is passed along only when a mod overrides the mdl.
            byte[]? vanillaData;
            MdlModel? vanilla;
            // With no separate vanilla mdl (not overridden, or unreadable) the patcher receives
            // null.
            if (resources.IsModded(mdlRef)
                && (vanillaData = resources.TryReadVanilla(mdlRef)) is not null)
                vanilla = MdlReader.Read(vanillaData, []);
            else
                vanilla = null;

            patcher.ApplyModel(mdlRef, model, vanilla, resources.ModContext);
        }

        return model;
    }
}
