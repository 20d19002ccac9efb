/*
 * Runs ConvertQueue end to end against real files built by TestEnv. Each test scans a fresh folder
 * with Scanner.Find, passes the result to Add, then probes, plans or runs, and checks job status
 * and output paths. Job objects from an early Snapshot still show the results of later PlanAll,
 * Retry and RunAsync calls. Every test sets HwAccel.None.
 */
using FolderConvert.Core;
using static FolderConvert.Tests.TestEnv;

namespace FolderConvert.Tests;

public class ConvertQueueTests
{
    [Fact]
    public async Task OutputNamesAreReservedAndReleased()
    {
        var dir = NewDir("queue");
        Avi(Path.Join(dir, "a.avi"));
        Mkv(Path.Join(dir, "a.mkv"));
        var q = new ConvertQueue(FF) { Options = new ConvertOptions { HwAccel = HwAccel.None } };
        q.Add(Scanner.Find([dir], q.Options));
        // Adding the same scan a second time returns nothing, so a path already in the queue is
        // not queued twice.
        Assert.Empty(q.Add(Scanner.Find([dir], q.Options)));
        await q.ProbeAsync();
        var jobs = q.Snapshot();
        // a.avi and a.mkv both map to a.mp4, so the second job gets the ' (2)' name because the
        // first one already holds a.mp4 within the batch.
        Assert.Equal([Path.Join(dir, "a.mp4"), Path.Join(dir, "a (2).mp4")], jobs.Select(j => j.Plan!.OutputPath));

        // Removing the first job frees its name, and PlanAll then lets the remaining job take
        // a.mp4.
        q.Remove([jobs[0]]);
        q.PlanAll();
        Assert.Equal(Path.Join(dir, "a.mp4"), jobs[1].Plan!.OutputPath);

        await q.RunAsync(default);
        Assert.Equal(JobStatus.Done, jobs[1].Status);
        // After the run, Add returns nothing for the a.mp4 the queue just wrote, but it accepts
        // a.avi again because that job was removed.
        Assert.Empty(q.Add([(Path.Join(dir, "a.mp4"), dir)]));
        Assert.Single(q.Add([(Path.Join(dir, "a.avi"), dir)]));
    }

    [Fact]
    public async Task RetryProbesAFixedFileAgainAndConverts()
    {
        var dir = NewDir("retry");
        // A text body cannot be probed, so RunAsync marks the job Failed with a 'Cannot read: '
        // error instead of converting it.
        File.WriteAllText(Path.Join(dir, "late.avi"), "still downloading");
        var q = new ConvertQueue(FF) { Options = new ConvertOptions { HwAccel = HwAccel.None } };
        q.Add(Scanner.Find([dir], q.Options));
        await q.RunAsync(default);
        var job = q.Snapshot().Single();
        Assert.Equal(JobStatus.Failed, job.Status);
        Assert.StartsWith("Cannot read: ", job.Error);

        // The file is replaced by a real AVI. Retry sets the job back to Pending, so the next
        // RunAsync probes it again instead of keeping the failed result.
        File.Delete(job.SourcePath);
        Avi(job.SourcePath);
        q.Retry([job]);
        Assert.Equal(JobStatus.Pending, job.Status);
        await q.RunAsync(default);
        Assert.Equal(JobStatus.Done, job.Status);
        Assert.Equal(Path.Join(dir, "late.mp4"), job.FinalOutputPath);
        // Overall counts the retried job once, as Done.
        Assert.Equal(1, q.Overall().Done);
    }

    [Fact]
    public async Task AStoppedProbeLeavesTheFilesToProbeAgain()
    {
        var dir = NewDir("probe-stop");
        Avi(Path.Join(dir, "a.avi"));
        var q = new ConvertQueue(FF) { Options = new ConvertOptions { HwAccel = HwAccel.None } };
        q.Add(Scanner.Find([dir], q.Options));
        // With a token that is already cancelled, ProbeAsync throws and the job stays Pending
        // rather than Failed, so a later ProbeAsync can finish it as Ready.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => q.ProbeAsync(ct: new CancellationToken(true)));
        Assert.Equal(JobStatus.Pending, q.Snapshot().Single().Status);
        await q.ProbeAsync();
        Assert.Equal(JobStatus.Ready, q.Snapshot().Single().Status);
    }

    [Fact]
    public async Task AFailedPlanIsPlannedAgainWhenTheOptionsAreRight()
    {
        var dir = NewDir("replan");
        Avi(Path.Join(dir, "a.avi"));
        // SeparateFolder without an OutputFolder makes the plan fail once the file is probed.
        var q = new ConvertQueue(FF) { Options = new ConvertOptions { HwAccel = HwAccel.None, OutputLocation = OutputLocation.SeparateFolder } };
        q.Add(Scanner.Find([dir], q.Options));
        await q.ProbeAsync();
        var job = q.Snapshot().Single();
        Assert.Equal(JobStatus.Failed, job.Status);

        // Setting the folder and calling PlanAll plans the failed job again, which clears its
        // Error and leaves it Ready.
        q.Options.OutputFolder = Path.Join(dir, "out");
        q.PlanAll();
        Assert.Equal(JobStatus.Ready, job.Status);
        Assert.Null(job.Error);
        await q.RunAsync(default);
        Assert.Equal(Path.Join(dir, "out", "a.mp4"), job.FinalOutputPath);
    }
}
