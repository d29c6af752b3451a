/*
 * Holds one shared, settable string set; it is null until something assigns it.
 */
using System.Collections.Generic;

namespace Elledex.Module.Win.Helpers
{
    public static class AiFilterContext
    {
        public static ISet<string>? VisibleColumns { get; set; }
    }
}
