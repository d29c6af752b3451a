using System.Windows.Forms;
using System.Windows.Input;
using Elledex.Module.Drop;

namespace Elledex.Module.Win.Drop;

/// <summary>
/// WinForms reading of the drop modifier state, from the drag event's key state
/// or from the keyboard.
/// </summary>
public static class DropModifiersWin
{
    /// <summary>
    /// Bit flags of DragEventArgs.KeyState.
    /// </summary>
    private const int KeyStateRightButton = 0x02; // MK_RBUTTON
    private const int KeyStateShift = 0x04; // MK_SHIFT
    private const int KeyStateCtrl = 0x08; // MK_CONTROL
    private const int KeyStateAlt = 0x20; // MK_ALT

    // Right mouse button seen during DragOver; cleared when the drag is over.
    private static bool rightButtonSeenInDragOver;

    /// <summary>
    /// Overwritten on every DragOver, so it reflects the most recent DragOver only.
    /// </summary>
    public static void NoteDragOver(DragEventArgs e) =>
        rightButtonSeenInDragOver = (e.KeyState & KeyStateRightButton) == KeyStateRightButton;

    /// <summary>
    /// Call this when the drag ends, or the next drag still counts as a right-button drag.
    /// </summary>
    public static void EndDrag() => rightButtonSeenInDragOver = false;

    /// <summary>
    /// Shift counts only when the source allows Move, and Alt only when it allows Link. The right
    /// button also counts if it was seen during DragOver, because the key state at drop may no
    /// longer include it.
    /// </summary>
    public static DropModifiers From(DragEventArgs e) =>
        new(
            (((e.KeyState & KeyStateShift) == KeyStateShift)
                && ((e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move)),
            (((e.KeyState & KeyStateCtrl) == KeyStateCtrl)
                && ((e.AllowedEffect & DragDropEffects.Copy) == DragDropEffects.Copy)),
            (((e.KeyState & KeyStateAlt) == KeyStateAlt)
                && ((e.AllowedEffect & DragDropEffects.Link) == DragDropEffects.Link)),
            (((e.KeyState & KeyStateRightButton) == KeyStateRightButton) || rightButtonSeenInDragOver));

    // Drops without drag event key state: read the keyboard directly.
    public static DropModifiers FromKeyboard() =>
        new(
            (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)),
            (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)),
            (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)),
            false);
}
