using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace QuaroTro
{
    /// <summary>
    /// Talks to the Office conversion server: reads the page balance and converts plans, one server
    /// task per plan (commit, upload, wait, download, report the save). Request and reply bodies are
    /// the records in AcrobatTypes.cs, ConversionTaskStatus.cs and DownloadInfo.cs.
    /// </summary>
    internal sealed class OfficeServerClient
    {
        // Paths relative to OfficeConversionFeature.ApiBaseUrl, which ends with a slash.
        const string EntitlementPath = "office/entitlement";
        const string CommitTaskPath = "office/task/commit";
        const string UploadStatusPath = "office/task/upload_status";
        const string TaskStatusPath = "office/task/status";
        const string DownloadInfoPath = "office/task/download";
        const string FileSaveStatusPath = "office/task/file_save_status";
        const string TaskIdQueryName = "task_id";

        // task_Status codes in ConversionTaskStatus; any other code means the task is still queued
        // or running.
        const int TaskStatusSucceeded = 2;
        const int TaskStatusFailed = 3;

        // Status values sent in TaskStatusUpdate for the upload and for saving the result.
        const int ReportSucceeded = 1;
        const int ReportFailed = 0;

        static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
        static readonly TimeSpan ConversionTimeout = TimeSpan.FromMinutes(10);

        public static OfficeServerClient Shared { get; } = new OfficeServerClient(() =>
            Application.Current is App app
                ? app.GetMachineID()
                : throw new InvalidOperationException("The Office server client needs the running App."));

        readonly HttpClient http;
        readonly Lazy<ServerUserInfo> userInfo;
        /// <summary>
        /// Shared by all batches of this client, so no more than MaxParallelConversions files are
        /// on the server at once even when two batches overlap.
        /// </summary>
        readonly SemaphoreSlim conversionSlots = new(
            OfficeConversionFeature.MaxParallelConversions,
            OfficeConversionFeature.MaxParallelConversions);

        OfficeServerClient(Func<string> machineId)
        {
            http = new HttpClient
            {
                BaseAddress = new Uri(OfficeConversionFeature.ApiBaseUrl),
                // Uploads and downloads of whole documents go through this client too, so the limit
                // is wider than the 100-second default.
                Timeout = TimeSpan.FromMinutes(10)
            };
            // PublicationOnly keeps no failure, so a registry error is retried on the next call
            // instead of being thrown again for the life of the app.
            userInfo = new Lazy<ServerUserInfo>(
                () => ServerUserInfo.ForMachine(machineId()),
                LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Asks the server for the page balance of this machine. Any failure, including a reply
        /// without a body, throws.
        /// </summary>
        public async Task<OfficeEntitlement> GetEntitlementAsync(CancellationToken cancellationToken = default)
        {
            return await PostAsync<ServerUserInfo, OfficeEntitlement>(
                EntitlementPath, userInfo.Value, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Converts every plan, at most MaxParallelConversions at a time. A file that fails is listed
        /// in Errors as "name: reason" and the others go on; OutputFiles and Errors keep the order
        /// of the plans. The whole batch throws when the user block can't be built, or when no file
        /// was converted and every failure was the server being out of reach.
        /// </summary>
        public async Task<OfficeConversionBatchResult> ConvertAsync(IReadOnlyList<OfficeConversionPlan> plans)
        {
            ArgumentNullException.ThrowIfNull(plans);
            ServerUserInfo user = userInfo.Value;

            var outcomes = await Task.WhenAll(plans.Select(plan => ConvertOneAsync(plan, user))).ConfigureAwait(false);

            var outputFiles = new List<string>();
            var errors = new List<string>();
            var failures = new List<Exception>();
            for (int i = 0; i < plans.Count; i++)
            {
                var (outputFile, failure) = outcomes[i];
                if (failure is null)
                {
                    outputFiles.Add(outputFile!);
                    continue;
                }
                failures.Add(failure);
                errors.Add($"{Path.GetFileName(plans[i].SourcePath)}: {failure.Message}");
            }

            // An HttpRequestException without a status code means no reply came at all; when that
            // is all that happened, the server is unreachable rather than any file being at fault.
            if (outputFiles.Count == 0 && failures.Count > 0
                && failures.All(failure => failure is HttpRequestException { StatusCode: null }))
            {
                ExceptionDispatchInfo.Throw(failures[0]);
            }

            return new OfficeConversionBatchResult(outputFiles, errors);
        }

        async Task<(string? OutputFile, Exception? Failure)> ConvertOneAsync(OfficeConversionPlan plan, ServerUserInfo user)
        {
            await conversionSlots.WaitAsync().ConfigureAwait(false);
            try
            {
                await ConvertFileAsync(plan, user).ConfigureAwait(false);
                return (plan.OutputPath, null);
            }
            catch (Exception ex)
            {
                // Only the type is traced; the message goes to the caller through Errors.
                Trace.TraceWarning("Server conversion of one file failed ({0}).", ex.GetType().Name);
                return (null, ex);
            }
            finally
            {
                conversionSlots.Release();
            }
        }

        async Task ConvertFileAsync(OfficeConversionPlan plan, ServerUserInfo user)
        {
            var taskInfo = new ConversionTaskInfo(
                plan.PageCount,
                $"{plan.StartPage}-{plan.EndPage}",
                plan.TaskType,
                Path.GetExtension(plan.SourcePath).TrimStart('.').ToLowerInvariant());

            ConversionTaskResult task;
            try
            {
                task = await PostAsync<CommitConversionRequest, ConversionTaskResult>(
                    CommitTaskPath, new CommitConversionRequest(user, taskInfo), CancellationToken.None).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.PaymentRequired)
            {
                // The balance can run out part way through a batch, e.g. when other conversions used
                // it up after the check made before converting.
                throw new OfficeInsufficientEntitlementException(
                    LocalizationManager.Format("Office_NoEntitlementMessage", plan.PageCount));
            }
            if (string.IsNullOrWhiteSpace(task.UploadUrl))
                throw new InvalidDataException("The server returned no upload address.");

            await UploadAsync(plan.SourcePath, task, user).ConfigureAwait(false);
            await WaitForConversionAsync(task.TaskId).ConfigureAwait(false);
            await DownloadAsync(plan.OutputPath, task.TaskId, user).ConfigureAwait(false);
        }

        /// <summary>
        /// Puts the source file to the upload address with the content type the server named, then
        /// reports the upload, which is what lets the server start converting.
        /// </summary>
        async Task UploadAsync(string sourcePath, ConversionTaskResult task, ServerUserInfo user)
        {
            try
            {
                await using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                    81920, useAsync: true);
                using var content = new StreamContent(source);
                if (MediaTypeHeaderValue.TryParse(task.ContentType, out var contentType))
                    content.Headers.ContentType = contentType;
                using var response = await http.PutAsync(task.UploadUrl, content).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch
            {
                await TryReportAsync(UploadStatusPath,
                    new UploadStatusRequest(user, new TaskStatusUpdate(task.TaskId, ReportFailed))).ConfigureAwait(false);
                throw;
            }
            await PostAsync(UploadStatusPath,
                new UploadStatusRequest(user, new TaskStatusUpdate(task.TaskId, ReportSucceeded)), CancellationToken.None).ConfigureAwait(false);
        }

        async Task WaitForConversionAsync(ulong taskId)
        {
            var waited = Stopwatch.StartNew();
            while (true)
            {
                await Task.Delay(PollInterval).ConfigureAwait(false);
                var status = await GetAsync<ConversionTaskStatus>(WithTaskId(TaskStatusPath, taskId)).ConfigureAwait(false);
                if (status.TaskStatus == TaskStatusSucceeded)
                    return;
                if (status.TaskStatus == TaskStatusFailed)
                {
                    throw new InvalidOperationException(
                        $"{LocalizationManager.GetString("Common_OperationFailed")} (task_Status {status.TaskStatus})");
                }
                if (waited.Elapsed >= ConversionTimeout)
                    throw new TimeoutException($"The server did not finish task {taskId} within {ConversionTimeout.TotalMinutes:0} minutes.");
            }
        }

        /// <summary>
        /// Fetches the result into a side file and moves it onto the output path only when complete,
        /// so a broken download never leaves a half document under the plan's name. The save is
        /// reported either way; that report is best effort, since the file is already the user's.
        /// </summary>
        async Task DownloadAsync(string outputPath, ulong taskId, ServerUserInfo user)
        {
            string partialPath = outputPath + ".download";
            try
            {
                var download = await GetAsync<DownloadInfo>(WithTaskId(DownloadInfoPath, taskId)).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(download.Url))
                    throw new InvalidDataException("The server returned no download address.");
                using (var response = await http.GetAsync(download.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    await using var target = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None,
                        81920, useAsync: true);
                    await response.Content.CopyToAsync(target).ConfigureAwait(false);
                }
                File.Move(partialPath, outputPath, overwrite: true);
            }
            catch
            {
                try
                {
                    File.Delete(partialPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
                await TryReportAsync(FileSaveStatusPath,
                    new FileSaveStatusRequest(user, new TaskStatusUpdate(taskId, ReportFailed))).ConfigureAwait(false);
                throw;
            }
            await TryReportAsync(FileSaveStatusPath,
                new FileSaveStatusRequest(user, new TaskStatusUpdate(taskId, ReportSucceeded))).ConfigureAwait(false);
        }

        static string WithTaskId(string path, ulong taskId) => $"{path}?{TaskIdQueryName}={taskId}";

        async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body, CancellationToken cancellationToken)
        {
            using var content = CreateJsonContent(body);
            using var response = await http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
            return await ReadJsonAsync<TResponse>(response, path, cancellationToken).ConfigureAwait(false);
        }

        async Task PostAsync<TRequest>(string path, TRequest body, CancellationToken cancellationToken)
        {
            using var content = CreateJsonContent(body);
            using var response = await http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        async Task<TResponse> GetAsync<TResponse>(string pathAndQuery)
        {
            using var response = await http.GetAsync(pathAndQuery).ConfigureAwait(false);
            return await ReadJsonAsync<TResponse>(response, pathAndQuery, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Reports a task state without letting a failed report hide what the caller is doing.
        /// </summary>
        async Task TryReportAsync<TRequest>(string path, TRequest body)
        {
            try
            {
                await PostAsync(path, body, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Task report to {0} failed ({1}).", path, ex.GetType().Name);
            }
        }

        static StringContent CreateJsonContent<T>(T body)
        {
            // Default options: the records' JsonPropertyName spellings are matched exactly.
            return new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, string path, CancellationToken cancellationToken)
        {
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return await JsonSerializer.DeserializeAsync<T>(stream, cancellationToken: cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException($"The server sent an empty reply to {path}.");
        }
    }
}
