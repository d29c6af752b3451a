/*
 * Holds what one drag-and-drop carries: file paths, in-memory file contents, text, PNG bytes,
 * modifier keys and drop effects, all set once through init-only properties.
 */
using System;
using System.Collections.Generic;

namespace Elledex.Module.Drop;
public sealed class DropPayload {
    public bool HasOutlookMessages { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an unset list reads as zero files rather than null.
    /// </summary>
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();

    public IReadOnlyList<DropContent> Contents { get; init; } = Array.Empty<DropContent>();

    public string? Text { get; init; }

    public System.ReadOnlyMemory<byte> BitmapPng { get; init; }

    public DropModifiers Modifiers { get; init; }

    public DropEffect AllowedEffects { get; init; }

    public DropEffect Effect { get; init; }
}

public sealed record DropContent(string FileName, System.ReadOnlyMemory<byte> Data);

/// <summary>
/// DialogRequested is false when omitted.
/// </summary>
public readonly record struct DropModifiers(bool ShiftPressedAndAllowed, bool CtrlPressedAndAllowed, bool AltPressedAndAllowed, bool DialogRequested = false);
