/*
 * Declares cursor shape kinds, from the standard arrow and resize shapes to a Custom entry.
 */
namespace RecordKit.Internal.Input;

internal enum CursorType
{
    Arrow,
    IBeam,
    Hand,
    Cross,
    Wait,
    Help,
    SizeNWSE,
    SizeNESW,
    SizeWE,
    SizeNS,
    SizeAll,
    No,
    AppStarting,
    Custom,
}
