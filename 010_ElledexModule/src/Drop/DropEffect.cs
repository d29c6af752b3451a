namespace Elledex.Module.Drop;

/// <summary>
/// Effect of a drop, independent of the UI platform; the values equal the low bits of WinForms'
/// DragDropEffects.
/// </summary>
[Flags]
public enum DropEffect
{
    None = 0,
    Copy = 1,
    Move = 2,
    Link = 4,
}

/// <summary>
/// Reads the data of a drop into a platform-independent DropPayload.
/// </summary>
public interface IDropPayloadReader
{
    DropPayload Read();
}
