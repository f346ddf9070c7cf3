// Stand-in for the maker's ZalnoRel.Report.Client library (report upload part), which no registry
// serves: written from XZip's calls alone, with only the members XZip uses. No report server
// exists in this project.
using System.Net.Http.Headers;

namespace ZalnoRel.Report.Client;

public sealed class ReportClientOptions
{
    public required Uri Endpoint { get; init; }

    public required string Product { get; init; }

    public required string Version { get; init; }

    public required string ProductKey { get; init; }
}

public enum ReportRequestType
{
    UnexpectedCrash,
}

/// <summary>
/// Whether the server accepted the report, and the error text to show when it did not.
/// </summary>
public sealed record ReportResult(bool Accepted, string? Error);

/// <summary>
/// Sends a report as one multipart/form-data POST to the configured endpoint.
/// </summary>
public sealed class ReportClient : IDisposable
{
    const string ProductKeyHeader = "X-Product-Key";

    readonly ReportClientOptions _options;
    readonly HttpClient _httpClient;
    readonly bool _ownsHttpClient;

    public ReportClient(ReportClientOptions options, HttpClient? httpClient = null)
    {
        _options = options;
        _ownsHttpClient = httpClient is null;
        _httpClient = httpClient ?? new HttpClient();
    }

    public async Task<ReportResult> SendAsync(
        string userMessage,
        string? logFilePath,
        CancellationToken cancellationToken,
        ReportRequestType requestType,
        IReadOnlyList<string>? imageFilePaths)
    {
        using var content = new MultipartFormDataContent
        {
            { new StringContent(_options.Product), "product" },
            { new StringContent(_options.Version), "version" },
            { new StringContent(requestType.ToString()), "type" },
            { new StringContent(userMessage), "message" },
        };
        if (logFilePath is not null)
        {
            AddFile(content, "log", logFilePath);
        }

        foreach (string imagePath in imageFilePaths ?? [])
        {
            AddFile(content, "image", imagePath);
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, _options.Endpoint) { Content = content };
        request.Headers.Add(ProductKeyHeader, _options.ProductKey);
        try
        {
            using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? new ReportResult(true, null)
                : new ReportResult(false, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }
        catch (HttpRequestException exception)
        {
            return new ReportResult(false, exception.Message);
        }
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    static void AddFile(MultipartFormDataContent content, string name, string path)
    {
        var file = new StreamContent(File.OpenRead(path));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        content.Add(file, name, Path.GetFileName(path));
    }
}
