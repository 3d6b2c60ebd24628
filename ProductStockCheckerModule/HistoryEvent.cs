/*
 * Bit flags, so one history row can record several changes at once, e.g.
 * PriceChange|AvailabilityChange = 6.
 */
using ModuleShared;
using System;

namespace ProductStockCheckerModule
{
    [Flags]
    public enum HistoryEvent
    {
        NoChange = 0,
        Create = 1 << 0,
        PriceChange = 1 << 1,
        AvailabilityChange = 1 << 2,
        StockLevelChange = 1 << 3,
        Delete = 1 << 6
    }
}
