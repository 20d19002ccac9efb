namespace FolderConvert.Core;

/// <summary>
/// What is to be done with one file.
/// </summary>
public enum PlanAction
{
    /// <summary>A real encoding pass is needed.</summary>
    Convert,

    /// <summary>
    /// No decode/encode is needed: the streams are copied into the new container.
    /// </summary>
    Remux,

    /// <summary>Nothing to do.</summary>
    Skip,

    /// <summary>The file cannot be processed.</summary>
    Error,
}
