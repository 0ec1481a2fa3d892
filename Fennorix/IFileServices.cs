/*
 * Contract for text storage keyed by file name: save, load, existence check and delete.
 */
namespace Fennorix
{
    public interface IFileServices
    {
        void SaveText(string filename, string text);

        string LoadText(string filename);

        bool FileExists(string filename);

        void DeleteFile(string filename);
    }
}
