using ModuleShared;

namespace ProductStockCheckerModule
{
    /// <summary>
    /// Holds the checker for web endpoints; no endpoints are defined yet.
    /// </summary>
    class WebMethods : WebMethodsBase
    {
        private readonly StockChecker sc;

        public WebMethods(StockChecker sc)
        {
            this.sc = sc;
        }
    }
}
