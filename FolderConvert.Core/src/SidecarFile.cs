/*
 * Pairs one sidecar file's temporary path with its final path.
 */
namespace FolderConvert.Core;

/// <summary>
/// Record equality compares both paths ordinally, ignoring PathUtil's case rule.
/// </summary>
public sealed record SidecarFile(string TempPath, string FinalPath);
