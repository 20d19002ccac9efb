/*
 * Records one item moved to the trash, with its original path, kind, trash location and optional
 * info file.
 */
namespace FolderConvert.Core;

public sealed record TrashedItem(string OriginalPath, bool IsDirectory, TrashKind Kind, string TrashPath, string? InfoPath);
