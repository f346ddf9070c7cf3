/*
 * Wraps a report client configured for this product and sends the critical log, other log files or
 * feedback, each with optional image files. Every upload forwards to the client's SendAsync, and
 * the overloads without images pass null for them. The client is released by Dispose.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ZalnoRel.Report.Client;

namespace XZip.Shell.Diagnostics;

/// <summary>xzip 제품의 보고서 API 전송.</summary>
internal sealed class XZipReportApi : IDisposable
{
    static readonly Uri Endpoint = new("https://reports.example/report-api/");

    readonly ReportClient _client;

    internal XZipReportApi(string productKey, HttpClient? httpClient = null)
    {
        // A null or whitespace key throws before any client is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(productKey);
        _client = new ReportClient(new ReportClientOptions
        {
            Endpoint = Endpoint,
            Product = "xzip",
            Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0",
            ProductKey = productKey,
        }, httpClient);
    }

    internal Task<ReportResult> UploadCriticalLogAsync(string userMessage, CancellationToken cancellationToken) =>
        UploadCriticalLogAsync(userMessage, null, cancellationToken);

    /// <summary>
    /// Always sends the fixed critical log file, not a session log.
    /// </summary>
    internal Task<ReportResult> UploadCriticalLogAsync(
        string userMessage,
        IReadOnlyList<string>? imageFilePaths,
        CancellationToken cancellationToken) =>
        _client.SendAsync(
            userMessage, XZipDiagnostics.CriticalLogPath, cancellationToken,
            ReportRequestType.UnexpectedCrash, imageFilePaths);

    internal Task<ReportResult> UploadLogAsync(
        string logFilePath, string userMessage, CancellationToken cancellationToken) =>
        UploadLogAsync(logFilePath, userMessage, null, cancellationToken);

    internal Task<ReportResult> UploadLogAsync(
        string logFilePath,
        string userMessage,
        IReadOnlyList<string>? imageFilePaths,
        CancellationToken cancellationToken) =>
        _client.SendAsync(
            userMessage, logFilePath, cancellationToken, ReportRequestType.UnexpectedCrash, imageFilePaths);

    internal Task<ReportResult> UploadFeedbackAsync(string userMessage, CancellationToken cancellationToken) =>
        UploadFeedbackAsync(userMessage, null, cancellationToken);

    internal Task<ReportResult> UploadFeedbackAsync(
        string userMessage, IReadOnlyList<string>? imageFilePaths, CancellationToken cancellationToken)
    {
        // Feedback carries no log, so it is rejected unless there is non-blank text or at least
        // one image path.
        if (string.IsNullOrWhiteSpace(userMessage)
            && (imageFilePaths is null || imageFilePaths.Count == 0))
        {
            throw new ArgumentException("사용자 문구 또는 이미지가 필요합니다.", nameof(userMessage));
        }

        return _client.SendAsync(userMessage, logFilePath: null, cancellationToken,
            ReportRequestType.UnexpectedCrash, imageFilePaths);
    }

    public void Dispose() => _client.Dispose();
}
