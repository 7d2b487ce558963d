using System.Text.Json.Serialization;

namespace RecordKit.Internal.Input;

/// <summary>
/// One recorded input event; <see cref="Time"/> is in seconds on the recording
/// timeline. Serialized polymorphically as the rkinput dump.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(RKMouseEvent), "mouse")]
[JsonDerivedType(typeof(RKKeyboardEvent), "keyboard")]
[JsonDerivedType(typeof(RKInputModifiersChangedEvent), "modifiersChanged")]
[JsonDerivedType(typeof(RKTypedWithModifiersEvent), "typedWithModifiers")]
internal abstract record RKInputEvent
{
    public double Time { get; init; }
}

internal sealed record RKMouseEvent : RKInputEvent
{
    public RKMouseEventType MouseEventType { get; init; }
    public RKMouseButton? Button { get; init; }

    /// <summary>Normalized 0..1 of the video frame.</summary>
    public double X { get; init; }

    /// <summary>Normalized 0..1 of the video frame.</summary>
    public double Y { get; init; }

    public bool TargetsCurrentProcess { get; init; }
    public RKCursorType CursorType { get; init; }
}

internal sealed record RKKeyboardEvent : RKInputEvent
{
    public RKKeyboardEventType KeyboardEventType { get; init; }
    public RKKeyboardKeyType KeyType { get; init; }
    public string? Characters { get; init; }
    public RKInputModifier[] Modifiers { get; init; } = [];
    public bool TargetsCurrentProcess { get; init; }
}

internal sealed record RKInputModifiersChangedEvent : RKInputEvent
{
    public RKInputModifier[] Modifiers { get; init; } = [];
}

/// <summary>
/// Marks that a printable key was typed while modifiers were held.
/// </summary>
internal sealed record RKTypedWithModifiersEvent : RKInputEvent;
