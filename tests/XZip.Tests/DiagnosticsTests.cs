/*
 * Exercises the diagnostics code: log cleanup, rotation of the compressed log for upload, feedback
 * input checks, and the report client's upload. Each test works in its own temp folder from the
 * base class. The report client is given an HttpClient over a recording handler, so its requests
 * are captured and answered with 200 instead of leaving the process.
 */
using System.IO.Compression;
using System.Net;
using XZip.Shell.Diagnostics;
using ZalnoRel.Report.Client;

namespace XZip.Tests;

public sealed class DiagnosticsTests : TempFolder
{
    [Fact]
    public void CleanupKeepsOnlyRecentLogsWithinCountAndSize()
    {
        DateTime now = DateTime.UtcNow;
        string[] names = ["n1", "n2", "big", "n3", "n4", "n5", "old"];
        // Ages pair with names by index: big is 3 minutes old, old is 15 days (21,600 minutes),
        // and the five n logs run from 1 to 6 minutes.
        double[] ageInMinutes = [1, 2, 3, 4, 5, 6, 15 * 24 * 60];
        for (int index = 0; index < names.Length; index++)
        {
            string path = WriteFile(names[index] + ".xlogb", "log");
            File.SetLastWriteTimeUtc(path, now.AddMinutes(-ageInMinutes[index]));
        }

        // SetLength makes a sparse 21 MiB file, over the budget on its own, without writing it.
        using (FileStream big = File.OpenWrite(At("big.xlogb")))
        {
            big.SetLength(21L * 1024 * 1024);
        }

        // Resizing big changed its write time, so its 3-minute age is set again after SetLength.
        File.SetLastWriteTimeUtc(At("big.xlogb"), now.AddMinutes(-3));

        XZipDiagnostics.Cleanup(Root, now);

        // Only n1 to n4 survive: old goes for its age, big for its size, and n5, the oldest of the
        // small recent logs, goes as well. Names are sorted ordinally because GetFiles gives no
        // set order.
        Assert.Equal(
            ["n1.xlogb", "n2.xlogb", "n3.xlogb", "n4.xlogb"],
            Directory.GetFiles(Root).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void RotationHandsOverAClosedLogAndGoesOnInANewOne()
    {
        using var diagnostics = new XZipDiagnostics();
        string first = diagnostics.CurrentLogPath;

        // The returned path must be the log that was current before the call, and the instance
        // must move on to a new file that the write below fills.
        string snapshot = diagnostics.RotateForUpload();
        diagnostics.Write(BinaryLogLevel.Error, 7, "Test", "after rotation");

        Assert.Equal(first, snapshot);
        Assert.NotEqual(snapshot, diagnostics.CurrentLogPath);
        Assert.True(new FileInfo(diagnostics.CurrentLogPath).Length > 0);
        // Exclusive access proves the writer let go, and reading to the end proves the GZip
        // stream was completed.
        using var file = new FileStream(snapshot, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        using var log = new GZipStream(file, CompressionMode.Decompress);
        log.CopyTo(Stream.Null);
    }

    [Fact]
    public void FeedbackSelectionNamesWhatIsMissing()
    {
        string log = WriteFile("session.xlogb", "log");

        // Validate returns a message for each failing case and null when the input passes. Four
        // images, 10,001 characters, blank text with nothing attached, and a selected log path
        // that does not exist each fail. Blank text with an existing log passes.
        Assert.Equal("이미지는 최대 3개까지 첨부할 수 있습니다.", FeedbackSelection.Validate("hi", false, null, 4));
        Assert.Equal("의견은 10,000자 이하여야 합니다.", FeedbackSelection.Validate(new string('x', 10_001), false, null));
        Assert.Equal("의견을 입력하거나 진단 로그 또는 이미지를 선택하세요.", FeedbackSelection.Validate(" ", false, null));
        Assert.Equal("선택한 진단 로그를 찾을 수 없습니다.", FeedbackSelection.Validate("hi", true, At("missing.xlogb")));
        Assert.Null(FeedbackSelection.Validate(" ", true, log));
    }

    [Fact]
    public async Task ReportApiPostsOneMultipartRequestWithTheLog()
    {
        string log = WriteFile("session.xlogb", "log body");
        var handler = new RecordingHandler();
        using var api = new XZipReportApi("key", new HttpClient(handler));

        ReportResult result = await api.UploadLogAsync(log, "something broke", default);

        Assert.True(result.Accepted);
        (HttpRequestMessage request, string body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://reports.example/report-api/", request.RequestUri!.ToString());
        Assert.Equal("multipart/form-data", request.Content!.Headers.ContentType!.MediaType);
        Assert.Contains("something broke", body);
        Assert.Contains("log body", body);

        // Blank feedback throws before anything is sent, so the recorded request count stays at
        // one.
        await Assert.ThrowsAsync<ArgumentException>(() => api.UploadFeedbackAsync(" ", default));
        Assert.Single(handler.Requests);
    }

    private sealed class RecordingHandler : HttpMessageHandler
    {
        internal List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read to text during the send, so the assertions can search it after the
            // call returns.
            Requests.Add((request, await request.Content!.ReadAsStringAsync(cancellationToken)));
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }
}
