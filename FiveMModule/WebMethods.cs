/*
 * Web method class that adds nothing beyond what WebMethodsBase provides.
 */
using ModuleShared;

namespace FiveMModule
{
    public class WebMethods : WebMethodsBase
    {
        public WebMethods()
        {
        }
    }
}
