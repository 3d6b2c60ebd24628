/*
 * Marker attribute with no data; its constructor takes no arguments.
 */
namespace InstanceManagerCLI
{
    sealed class HiddenTaskAttribute : Attribute
    {
        public HiddenTaskAttribute()
        {
        }
    }
}
