/*
 * Derives from WebMethodsBase, adding only a constructor that takes the app.
 */
using ModuleShared;

namespace SevenDaysModule
{
    public class WebMethods : WebMethodsBase
    {
        public WebMethods(SevenDaysApp app)
        {
        }
    }
}
