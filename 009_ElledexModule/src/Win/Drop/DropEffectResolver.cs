using System.Windows.Forms;
using Elledex.Extensions;
using Elledex.Module.Drop;

namespace Elledex.Module.Win.Drop;

/// <summary>
/// Resolves the drop effect from the modifier state. The global setting
/// (<c>MoveToElledexFile</c>) makes move the default; Alt selects link and
/// Ctrl selects copy, each overriding the previous rule.
/// </summary>
public sealed class DropEffectResolver
{
    private readonly Func<bool> moveByDefault;

    public DropEffectResolver(Func<bool> moveByDefault) => this.moveByDefault = moveByDefault;

    public static DropEffectResolver FromGlobalConfig() => new(ReadMoveToElledexFile);

    private static bool ReadMoveToElledexFile()
    {
        try
        {
            return Elledex.Module.BusinessObjects.Config.GlobalConfig.Instance.MoveToElledexFile;
        }
        catch (Exception ex)
        {
            ex.Save("", false, false);
            // A failed config read is logged and means no move default, so the current effect is
            // kept.
            return false;
        }
    }

    public DragDropEffects Resolve(DropModifiers modifiers, DragDropEffects current)
    {
        // With no modifier and no move default, the effect proposed by the event is returned
        // unchanged.
        var effect = current;

        // Shift or the global setting: move.
        if (modifiers.ShiftPressedAndAllowed || moveByDefault())
        {
            effect = DragDropEffects.Move;
        }

        // Alt: link.
        if (modifiers.AltPressedAndAllowed)
        {
            effect = DragDropEffects.Link;
        }

        // Ctrl: copy, wins over everything.
        if (modifiers.CtrlPressedAndAllowed)
        {
            effect = DragDropEffects.Copy;
        }

        return effect;
    }

    /// <summary>
    /// Reads the modifiers from the event's key state and writes the result back into the event.
    /// </summary>
    public void Apply(DragEventArgs e) => e.Effect = Resolve(DropModifiersWin.From(e), e.Effect);
}
