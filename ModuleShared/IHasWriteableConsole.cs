/*
 * Contract for writing one line of text; HasWriteableConsole defaults to true.
 */
namespace ModuleShared;

public interface IHasWriteableConsole
{
    bool HasWriteableConsole => true;

    void WriteLine(string message);
}
