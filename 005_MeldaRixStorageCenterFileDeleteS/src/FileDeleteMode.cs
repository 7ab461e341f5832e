/*
 * Names the three kinds of target a deletion can cover: files, folders, or a file tree.
 */
namespace MeldaRix.StorageCenter.FileDeleteService;

public enum FileDeleteMode
{
    Files,
    Folders,
    FileTree
}
