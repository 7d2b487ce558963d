using RecordKit.Internal.Input;
using RecordKit.Recorders.Input;

namespace RecordKit.Tests.Input;

public class TypingModifiersFilterTests
{
    private static RecordedKeyboardEvent Key(string? characters, params RKInputModifier[] modifiers)
        => new() { Type = "down", KeyType = RKKeyboardKeyType.Character, Characters = characters, Modifiers = modifiers };

    private static RecordedKeyboardEvent Change(params RKInputModifier[] modifiers)
        => new() { Type = "modifiersChanged", Modifiers = modifiers };

    private static string Describe(RecordedKeyboardEvent e)
        => $"{e.Type} {e.Characters ?? "-"} [{string.Join(",", e.Modifiers)}]";

    [Fact]
    public void PressWithTypingKeepsOnlyCommandOnItsChanges()
    {
        var filter = new TypingModifiersFilter();
        filter.AddModifiersChanged(Change(RKInputModifier.Shift, RKInputModifier.Command));
        filter.AddKey(Key("S", RKInputModifier.Shift, RKInputModifier.Command));
        filter.TypedWithModifiers();
        filter.AddModifiersChanged(Change());

        Assert.Equal(
            ["modifiersChanged - [Command]", "down - [Shift,Command]", "modifiersChanged - []"],
            filter.Finish().Select(Describe));
    }

    [Fact]
    public void ShortcutPressKeepsItsModifiersWithoutCapsLock()
    {
        var filter = new TypingModifiersFilter();
        filter.AddModifiersChanged(Change(RKInputModifier.CapsLock));
        filter.AddModifiersChanged(Change(RKInputModifier.CapsLock, RKInputModifier.Control));
        filter.AddKey(Key("\u0013", RKInputModifier.CapsLock, RKInputModifier.Control));
        filter.AddModifiersChanged(Change(RKInputModifier.CapsLock));

        // Caps Lock alone repeats the empty state and is coalesced away.
        Assert.Equal(
            ["modifiersChanged - [Control]", "down \u0013 [Control]", "modifiersChanged - []"],
            filter.Finish().Select(Describe));
    }

    [Fact]
    public void PressStillOpenAtTheEndIsClosedByFinish()
    {
        var filter = new TypingModifiersFilter();
        filter.AddModifiersChanged(Change(RKInputModifier.Shift));
        filter.AddKey(Key("A", RKInputModifier.Shift));
        filter.TypedWithModifiers();

        Assert.Equal(["down - [Shift]"], filter.Finish().Select(Describe));
    }
}
