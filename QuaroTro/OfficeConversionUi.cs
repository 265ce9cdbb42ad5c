/*
 * Drives server-side PDF-to-Office conversion from the UI: planning, checking the page balance,
 * offering a purchase, running the batch and reporting. RunServerConversionAsync builds plans,
 * queries the entitlement and loops through the entitlement dialog until the balance covers the
 * pages, the user trims the batch or the run is cancelled. RunPlansAsync converts under a waiting
 * dialog, refreshes the balance, logs a statistic, then shows errors or a success window for the
 * last output. Each balance query goes to the updateBalance callback, which gets null when the
 * query fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace QuaroTro
{
    static class OfficeConversionUi
    {
        public static async Task RefreshEntitlementAsync(
            DependencyObject owner,
            Action<long?> updateBalance,
            bool showError)
        {
            // With the feature switch off, the callback is not called at all, so the caller's
            // balance display stays as it was.
            if (!OfficeConversionFeature.IsEnabled)
                return;
            try
            {
                var entitlement = await OfficeServerClient.Shared.GetEntitlementAsync();
                updateBalance(Math.Max(0, entitlement.Balance));
            }
            catch (Exception ex)
            {
                // Null marks the balance as unknown; the error dialog appears only when showError
                // is true.
                updateBalance(null);
                if (showError)
                    UiHelpers.ShowErrorWithDetail(owner, ex.Message);
            }
        }

        public static bool ShowPurchaseWindow(DependencyObject owner)
        {
            // Falls back to the application's main window when the owner is not inside a window.
            var parent = Window.GetWindow(owner) ?? Application.Current.MainWindow;
            var purchase = new MicrosoftStorePurchaseWindow(parent);
            // ShowDialog returns bool?, so a window closed without a result counts as no purchase.
            return purchase.ShowDialog() == true;
        }

        public static async Task RunServerConversionAsync(
            DependencyObject owner,
            IReadOnlyList<PdfFileItem> items,
            OfficeConversionTarget target,
            int selectedMode,
            string outputFolder,
            Action<long?> updateBalance)
        {
            if (items.Count == 0)
                return;
            Directory.CreateDirectory(outputFolder);
            var plans = OfficeConversionPlanner.CreatePlans(items, target, selectedMode, outputFolder);
            if (plans.Count == 0)
            {
                UiHelpers.ShowError(owner, LocalizationManager.GetString("Common_InvalidInput"));
                return;
            }

            long availablePages;
            try
            {
                var entitlement = await OfficeServerClient.Shared.GetEntitlementAsync();
                availablePages = Math.Max(0, entitlement.Balance);
                updateBalance(availablePages);
            }
            catch (Exception ex)
            {
                updateBalance(null);
                UiHelpers.ShowErrorWithDetail(owner, ex.Message);
                return;
            }

            var requiredPages = OfficeConversionPlanner.GetRequiredPages(plans);
            // Example: 30 pages required and 10 available. The dialog either trims the plans to 10
            // pages and stops looping, cancels, or opens the purchase window. After a confirmed
            // purchase the balance is queried again and the loop repeats until it reaches 30.
            while (availablePages < requiredPages)
            {
                var parent = Window.GetWindow(owner) ?? Application.Current.MainWindow;
                var dialog = new OfficeEntitlementDialog(parent, requiredPages, availablePages);
                dialog.ShowDialog();
                if (dialog.Choice == OfficeEntitlementChoice.Cancel)
                    return;
                if (dialog.Choice == OfficeEntitlementChoice.ConvertAvailable)
                {
                    plans = OfficeConversionPlanner.LimitByAvailablePages(plans, availablePages);
                    break;
                }
                // An unconfirmed purchase window ends the run without converting anything.
                if (!ShowPurchaseWindow(owner))
                    return;
                try
                {
                    var entitlement = await OfficeServerClient.Shared.GetEntitlementAsync();
                    availablePages = Math.Max(0, entitlement.Balance);
                    updateBalance(availablePages);
                }
                catch (Exception ex)
                {
                    updateBalance(null);
                    UiHelpers.ShowErrorWithDetail(owner, ex.Message);
                    return;
                }
            }

            await RunPlansAsync(owner, plans, target, updateBalance);
        }

        internal static async Task RunPlansAsync(
            DependencyObject owner,
            IReadOnlyList<OfficeConversionPlan> plans,
            OfficeConversionTarget target,
            Action<long?> updateBalance)
        {
            if (plans.Count == 0)
                return;

            OfficeConversionBatchResult batchResult = null;
            var waitingDialog = UiHelpers.CreateWaitingDialog();
            // The delegate blocks on ConvertAsync until the batch finishes. A non-empty
            // waitingDialog.Message afterwards is treated below as a failure of the whole run.
            waitingDialog.theAction = () =>
                batchResult = OfficeServerClient.Shared.ConvertAsync(plans).GetAwaiter().GetResult();
            waitingDialog.ShowDialog();
            try
            {
                // The balance is refreshed before the error check, so the display updates whether
                // or not the batch succeeded; a failed refresh only marks it unknown.
                var entitlement = await ((App)Application.Current).RefreshOfficeEntitlementAsync();
                updateBalance(Math.Max(0, entitlement.Balance));
            }
            catch
            {
                updateBalance(null);
            }

            var statType = target == OfficeConversionTarget.Word ? "PDFToWordServer" : "PDFToExcelServer";
            // A waiting-dialog message is logged and shown, and batchResult is then ignored.
            if (!string.IsNullOrWhiteSpace(waitingDialog.Message))
            {
                (Application.Current as App)?.do_stat(statType, waitingDialog.Message);
                UiHelpers.ShowErrorWithDetail(owner, waitingDialog.Message);
                return;
            }

            // A missing result becomes one with no outputs and a single generic error, so the
            // failure path below still reports.
            batchResult ??= new OfficeConversionBatchResult(
                Array.Empty<string>(), new[] { LocalizationManager.GetString("Common_OperationFailed") });
            (Application.Current as App)?.do_stat(statType,
                $"Requested={plans.Count}; Converted={batchResult.OutputFiles.Count}; Failed={batchResult.Errors.Count}");
            if (batchResult.Errors.Count > 0)
            {
                // At most ten errors are listed; with 14 errors the text has ten lines followed by
                // "...".
                var details = string.Join(Environment.NewLine, batchResult.Errors.Take(10));
                if (batchResult.Errors.Count > 10)
                    details += Environment.NewLine + "...";
                var partialMessage = LocalizationManager.Format(
                    "Office_PartialFailure",
                    batchResult.OutputFiles.Count,
                    batchResult.Errors.Count,
                    details);
                // If every file failed, only an error is shown; if some succeeded, a warning comes
                // first and the success window follows.
                if (batchResult.OutputFiles.Count == 0)
                {
                    UiHelpers.ShowError(owner, partialMessage);
                    return;
                }
                MessageBox.Show(Window.GetWindow(owner), partialMessage,
                    LocalizationManager.GetString("Office_ConversionWarningTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            if (batchResult.OutputFiles.Count > 0)
            {
                // Only the last output path is passed, quoted after "/select,".
                var last = batchResult.OutputFiles[^1];
                var success = new SuccessInfo("/select, \"" + last + "\"");
                success.ShowDialog();
            }
        }
    }

    public partial class OfficeEntitlementDialog : Window
    {
        public OfficeEntitlementDialog(Window owner, long requiredPages, long availablePages)
        {
            InitializeComponent();
            Owner = owner;
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(
                System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag);
            FlowDirection = System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft
                ? FlowDirection.RightToLeft
                : FlowDirection.LeftToRight;
            // A zero balance picks the message that shows only the required count; otherwise both
            // counts are shown.
            Message = availablePages <= 0
                ? LocalizationManager.Format("Office_NoEntitlementMessage", requiredPages)
                : LocalizationManager.Format("Office_InsufficientMessage", requiredPages, availablePages);
            // The convert-available button is hidden when no pages are available, leaving only buy
            // and cancel.
            ConvertAvailableButton.Visibility = availablePages > 0 ? Visibility.Visible : Visibility.Collapsed;
            DataContext = this;
        }

        public string Message { get; }
        internal OfficeEntitlementChoice Choice { get; private set; }

        void ConvertAvailable(object sender, RoutedEventArgs e)
        {
            Choice = OfficeEntitlementChoice.ConvertAvailable;
            DialogResult = true;
        }

        void BuyMore(object sender, RoutedEventArgs e)
        {
            Choice = OfficeEntitlementChoice.BuyMore;
            DialogResult = true;
        }

        void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
