using System.Text;

namespace CadRoadReferenceCenterline.Commands
{
    /// <summary>
    /// File steps of writing acad.pgp: read with BOM detection, temporary write, atomic replace with backup.
    /// </summary>
    internal interface IShortcutPgpFileOperations
    {
        bool Exists(string path);
        ShortcutPgpText ReadAllText(string path, Encoding fallbackEncoding);
        void WriteAllText(string path, string text, Encoding encoding);
        void Replace(string sourcePath, string destinationPath, string backupPath);
        void Copy(string sourcePath, string destinationPath);
        void Delete(string path);
    }
}
