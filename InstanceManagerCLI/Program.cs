/*
 * Creates a Core and returns its awaited Run result as the process exit code.
 */
namespace InstanceManagerCLI
{
    static class Program
    {
        static async Task<int> Main()
        {
            var Core = new Core();
            return await Core.Run();
        }
    }
}
