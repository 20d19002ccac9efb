namespace FolderConvert.Core;

// A preflight answer: either nothing to do, or a command.
public sealed class JobPlan
{
    public PlanAction Action { get; init; }
    public string Description { get; init; } = "";
    public string OutputPath { get; init; } = "";
    public string TempPath { get; init; } = "";
    /// <summary>
    /// These lists start empty rather than null unless an initializer sets them.
    /// </summary>
    public List<SidecarFile> Sidecars { get; init; } = new();
    public List<string> Arguments { get; init; } = new();
    public List<string> Warnings { get; init; } = new();
    public bool ReplacesSource { get; init; }

    public HwAccel Hardware { get; init; }

    /// <summary>Names the encoder the command settled on. Empty where nothing is encoded.</summary>
    public string VideoEncoder { get; init; } = "";

    /// <summary>
    /// Whether the selected stream carries video at all. False for audio-only sources.
    /// Unset (false) means "not established".
    /// </summary>
    public bool HasVideo { get; init; }

    /// <summary>
    /// A skip may still carry an output path; its arguments, sidecars and warnings stay empty.
    /// </summary>
    public static JobPlan Skip(string reason, string output = "")
        => new() { Action = PlanAction.Skip, Description = reason, OutputPath = output };

    /// <summary>
    /// A failure carries only its reason; OutputPath and TempPath stay empty.
    /// </summary>
    public static JobPlan Fail(string reason)
        => new() { Action = PlanAction.Error, Description = reason };
}
