// Stand-in for the file-manager plug-in's virtual directory feature, which is a separate plug-in
// not in this tree. Only the interface that LocalFileBackupPlugin asks for is here; nothing
// implements it, so RequestFeature returns null and the backup plug-in skips the registration.
using System.IO;

namespace FileManagerPlugin
{
    public interface IVirtualDirectoryService
    {
        /// <summary>
        /// Shows the directory in the web file browser under the given name.
        /// </summary>
        void RegisterDirectory(string Name, DirectoryInfo Directory);
    }
}
