/*
 * Holds flags for the data formats present during a drag-over and turns them into the drop effect
 * to offer; the record only carries the flags, and the rule keeps no state.
 */
using DevExpress.ExpressApp.Editors;


namespace Elledex.Module.Drop {

    public readonly record struct DragOverFormats(bool FileDrop, bool Bitmap, bool Text, bool FileGroupDescriptor, bool OutlookMessages);


    //Copy, sobald eines der unterstützten Formate vorliegt, sonst None.
    public static class DragOverRule {
        public static DropEffect GetEffect(DragOverFormats formats) => formats.FileDrop || formats.Bitmap || formats.Text || formats.FileGroupDescriptor || formats.OutlookMessages
                ? DropEffect.Copy
                : DropEffect.None;
    }
}
