/*
 * Turns PDF file items into Office conversion plans, one per file with a usable page range. Each
 * plan gets a task type chosen from target and mode, plus an output path that is neither on disk
 * nor already taken by an earlier plan in the same batch. GetRequiredPages totals the pages across
 * plans. LimitByAvailablePages trims plans in order to fit a page allowance, shortening the plan
 * where the allowance runs out and dropping the rest.
 */
using System.IO;

namespace QuaroTro;

internal sealed record OfficeConversionPlan(
    string SourcePath,
    string OutputPath,
    int StartPage,
    int EndPage,
    int TaskType)
{
    /// <summary>
    /// The range is inclusive, so pages 3 to 7 count 5.
    /// </summary>
    public int PageCount => EndPage - StartPage + 1;

    public OfficeConversionPlan LimitTo(int pageCount)
    {
        // StartPage stays and EndPage moves: StartPage 3 with pageCount 2 covers pages 3 and 4.
        return this with { EndPage = StartPage + pageCount - 1 };
    }
}

internal sealed record OfficeConversionBatchResult(
    IReadOnlyList<string> OutputFiles,
    IReadOnlyList<string> Errors);

internal sealed class OfficeInsufficientEntitlementException : Exception
{
    public OfficeInsufficientEntitlementException(string message) : base(message)
    {
    }
}

internal sealed class MicrosoftStoreInvalidUserIdException(): InvalidOperationException(LocalizationManager.GetString("Office_InvalidUserId"));

internal static class OfficeConversionPlanner
{
    public static List<OfficeConversionPlan> CreatePlans(
        IEnumerable<PdfFileItem> items,
        OfficeConversionTarget target,
        int selectedMode,
        string outputFolder)
    {
        string extension = target == OfficeConversionTarget.Excel ? ".xlsx" : ".docx";
        // Mode 0 picks 10 for Excel or 12 for Word, and any other mode picks 11 or 13; other
        // targets throw.
        int currentTaskType = target switch
        {
            OfficeConversionTarget.Excel => selectedMode == 0
                ? 10
                : 11,
            OfficeConversionTarget.Word => selectedMode == 0
                ? 12
                : 13,
            _ => throw new ArgumentOutOfRangeException(nameof(target))
        };

        var reservedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var plans = new List<OfficeConversionPlan>();
        foreach (var item in items)
        {
            // Items with no pages produce no plan.
            if (item.PageCount <= 0)
                continue;

            // Clamping keeps both ends within 1..PageCount, but a reversed range such as 8..2
            // stays reversed and is skipped below.
            int safeStart = Math.Clamp(item.StartPage, 1, item.PageCount);
            int safeEnd = Math.Clamp(item.EndPage, 1, item.PageCount);
            if (safeEnd < safeStart)
                continue;

            string outputPath = CreateUniqueOutputPath(
                outputFolder,
                Path.GetFileNameWithoutExtension(item.FileName),
                extension,
                reservedPaths);
            plans.Add(new OfficeConversionPlan(item.FileName, outputPath, safeStart, safeEnd, currentTaskType));
        }

        return plans;
    }

    public static int GetRequiredPages(IEnumerable<OfficeConversionPlan> plans)
    {
        return plans.Sum(plan => plan.PageCount);
    }

    public static List<OfficeConversionPlan> LimitByAvailablePages(
        IEnumerable<OfficeConversionPlan> plans,
        long availablePages)
    {
        // A negative allowance acts as zero and yields an empty list.
        long remaining = Math.Max(0, availablePages);
        var result = new List<OfficeConversionPlan>();
        foreach (var plan in plans)
        {
            if (remaining <= 0)
                break;

            // The minimum never exceeds PageCount, so it fits an int. With 7 pages left, plans of
            // 5 and 4 pages give the first whole, the second cut to 2, then stop.
            int count = (int)Math.Min(remaining, plan.PageCount);
            result.Add(count == plan.PageCount ? plan : plan.LimitTo(count));
            remaining -= count;
        }

        return result;
    }

    private static string CreateUniqueOutputPath(
        string outputFolder,
        string baseName,
        string extension,
        ISet<string> reservedPaths)
    {
        // Tries name.ext, then name1.ext, name2.ext and so on; the loop only ends by returning a
        // path.
        for (int suffix = 0;; suffix++)
        {
            string fileName = suffix == 0 ? baseName + extension : $"{baseName}{suffix}{extension}";
            string outputPath = Path.Combine(outputFolder, fileName);
            // Reserves the path only when no file exists there, and case is ignored, so
            // report.docx and Report.docx collide.
            if (!File.Exists(outputPath) && reservedPaths.Add(outputPath))
                return outputPath;
        }
    }
}
