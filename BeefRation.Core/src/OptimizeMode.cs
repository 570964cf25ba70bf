/*
 * Lists the two optimization modes; Linear is the default, zero.
 */
namespace BeefRation.Core;

public enum OptimizeMode
{
    Linear,
    Evolutionary,
}
