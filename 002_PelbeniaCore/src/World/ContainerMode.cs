/*
 * Two modes, Take and Give; no behaviour is attached to them here.
 */
namespace Pelbenia.Core.World;

public enum ContainerMode {
    Take,
    Give,
}
