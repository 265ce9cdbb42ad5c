/*
 * Decides, before a local conversion, whether the inputs need OCR and whether to go on locally.
 * ShouldContinueLocalAsync plans the batch and scans it for OCR under a waiting dialog. When OCR
 * is needed, OfficeOcrDialog offers server OCR limited to the page balance, a Store page, or
 * continuing locally. It returns true only when the batch holds a PDF and either no OCR is needed
 * or the user chose to continue without it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace QuaroTro
{
    static class OfficeOcrConversion
    {
        const string BrarevelPdfStoreUri = "ms-windows-store://pdp/?PFN=YOUR_PACKAGE_FAMILY_NAME";

        internal static bool IsPdfFile(string path)
        {
            return string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stops at the first file needing OCR: any non-PDF with an allowed image extension, or a
        /// PDF the detector reports as 1. The detector can be injected and defaults to
        /// PdfiumExtendLib.is_need_ocr.
        /// </summary>
        internal static bool NeedsOcr(IEnumerable<OfficeConversionPlan> plans, Func<string, uint, uint, int> detectPdf = null)
        {
            detectPdf ??= PdfiumExtendLib.is_need_ocr;
            foreach (var plan in plans)
            {
                if (!IsPdfFile(plan.SourcePath))
                {
                    if (FileListInputHelper.IsAllowedExtension(plan.SourcePath, FileListInputKind.ImagesOnly))
                        return true;
                    continue;
                }

                try
                {
                    // Plan pages are one-based and the detector takes zero-based ones, so pages 1
                    // to 5 are passed as 0 to 4.
                    if (detectPdf(plan.SourcePath, (uint)(plan.StartPage - 1), (uint)(plan.EndPage - 1)) == 1)
                        return true;
                }
                catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException or BadImageFormatException)
                {
                    Trace.TraceWarning("OCR detection unavailable ({0}).", ex.GetType().Name);
                }
            }
            return false;
        }

        internal static async Task<bool> ShouldContinueLocalAsync(
            DependencyObject owner,
            IReadOnlyList<PdfFileItem> items,
            OfficeConversionTarget target,
            int selectedMode,
            string outputFolder)
        {
            var plans = OfficeConversionPlanner.CreatePlans(items, target, selectedMode, outputFolder);
            if (plans.Count == 0)
            {
                UiHelpers.ShowError(owner, LocalizationManager.GetString("Common_InvalidInput"));
                return false;
            }

            var hasPdf = plans.Any(plan => IsPdfFile(plan.SourcePath));
            var needsOcr = false;
            var waiting = UiHelpers.CreateWaitingDialog();
            waiting.theAction = () => needsOcr = NeedsOcr(plans);
            waiting.ShowDialog();
            // A non-empty Message means the scan failed, and local conversion does not start.
            if (!string.IsNullOrEmpty(waiting.Message))
            {
                UiHelpers.ShowErrorWithDetail(owner, waiting.Message);
                return false;
            }
            if (!needsOcr)
                return hasPdf;

            var availablePages = 0L;
            var entitlementKnown = false;
            // If the query fails, the balance stays 0 and entitlementKnown false, so the dialog
            // reports the balance as unavailable and hides OCR.
            try
            {
                var entitlement = await ((App)Application.Current).RefreshOfficeEntitlementAsync();
                availablePages = Math.Max(0, entitlement.Balance);
                entitlementKnown = true;
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("OCR entitlement query failed ({0}).", ex.GetType().Name);
            }

            // OCR is capped at the balance: with 8 pages available and 20 required, 8 are offered.
            var ocrPages = Math.Min(availablePages, OfficeConversionPlanner.GetRequiredPages(plans));
            var dialog = new OfficeOcrDialog(
                Window.GetWindow(owner) ?? Application.Current.MainWindow,
                ocrPages,
                entitlementKnown,
                hasPdf);
            dialog.ShowDialog();
            switch (dialog.Choice)
            {
                case OfficeOcrChoice.ContinueWithoutOcr:
                    return hasPdf;
                case OfficeOcrChoice.Download:
                    try
                    {
                        Process.Start(new ProcessStartInfo(BrarevelPdfStoreUri) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        UiHelpers.ShowErrorWithDetail(owner, ex.Message);
                    }
                    return false;
                // UseOcr acts only when pages are available. The server run gets a no-op balance
                // callback and returns false, since conversion already happened there.
                case OfficeOcrChoice.UseOcr when ocrPages > 0:
                    await OfficeConversionUi.RunPlansAsync(
                        owner,
                        OfficeConversionPlanner.LimitByAvailablePages(plans, ocrPages),
                        target,
                        static _ => { });
                    return false;
                // Also reached when the dialog closes without a button or when UseOcr has no
                // pages.
                default:
                    return false;
            }
        }
    }
}
