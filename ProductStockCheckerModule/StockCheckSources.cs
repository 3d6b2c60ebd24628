/*
 * Source values a task can hold, each with a display name; one member is defined.
 */
using ModuleShared;

namespace ProductStockCheckerModule
{
    public enum StockCheckSources
    {
        [EnumDisplayName("Currys UK", "", "")]
        CurrysUK
    }
}
