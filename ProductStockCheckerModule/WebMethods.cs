/*
 * Web-facing methods for the module; it declares none of its own and keeps the StockChecker passed
 * in by InitAsync.
 */
using ModuleShared;

namespace ProductStockCheckerModule
{
    class WebMethods : WebMethodsBase
    {
        private readonly StockChecker stockChecker;

        public WebMethods(StockChecker stockChecker)
        {
            this.stockChecker = stockChecker;
        }
    }
}
