/*
 * Stages of an operation; Error is 0, so a Phase that was never set reads as Error.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Operations;

public enum Phase
{
    Error,
    Prep,
    Downloading,
    Done
}
