/*
 * Writes a semicolon-separated report of conversion jobs: one header row, then one row per job.
 * Numbers are formatted with the invariant culture, so a decimal comma can never be mistaken for a
 * field separator. The file is written as UTF-8 with a byte-order mark.
 */
using System.Globalization;
using System.Text;
namespace FolderConvert.Core;
public static class Report
{
    public static void WriteCsv(string path, IEnumerable<ConvertJob> jobs)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Status;Source;Source size (bytes);Duration (s);Source format;Plan;Output;Output size (bytes);Size change;Time (s);Message;Notes");
        foreach (var j in jobs)
        {
            // Elapsed time stays 0, and the column blank, unless both timestamps exist. For
            // example, a start at 10:00:00 and a finish at 10:01:30 gives 90, written as "90".
            var secs = j.Started.HasValue && j.Finished.HasValue ? (j.Finished.Value - j.Started.Value).TotalSeconds : 0;
            // Output size and size change are filled only for Done jobs. The output column prefers
            // the final path over the planned one, and the message column shows Error when it is
            // set.
            sb.AppendLine(string.Join(';', new[]
            {
                j.Status.ToString(), j.SourcePath, j.SourceSize.ToString(CultureInfo.InvariantCulture), j.Duration.ToString("0.0", CultureInfo.InvariantCulture), j.Info?.Summary ?? "", j.Plan?.Description ?? "",
                j.FinalOutputPath ?? j.Plan?.OutputPath ?? "", j.Status == JobStatus.Done ? j.OutputSize.ToString(CultureInfo.InvariantCulture) : "", j.Status == JobStatus.Done ? Format.SizeChange(j.SourceSize, j.OutputSize) : "",
                secs > 0 ? secs.ToString("0", CultureInfo.InvariantCulture) : "", j.Error ?? j.Message, string.Join(" | ", j.Warnings)
            }.Select(Csv)));
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// A field containing a semicolon, quote or line break is wrapped in quotes with inner quotes
    /// doubled, so a"b;c becomes "a""b;c".
    /// </summary>
    private static string Csv(string s) => s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
}
