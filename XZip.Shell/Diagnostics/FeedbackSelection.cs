/*
 * Checks a feedback form's choices and returns the first problem as a user-facing message, or null
 * when the message, log and image choices can be sent.
 */
namespace XZip.Shell.Diagnostics;

/// <summary>의견 첨부 선택 검증.</summary>
internal static class FeedbackSelection
{
    internal const int MaximumMessageLength = 10000;

    internal static string? Validate(string message, bool includeLog, string? logPath, int imageCount = 0)
    {
        if (imageCount is < 0 or > 3)
        {
            return "이미지는 최대 3개까지 첨부할 수 있습니다.";
        }

        if (message.Length > MaximumMessageLength)
        {
            return "의견은 10,000자 이하여야 합니다.";
        }

        // Empty text is allowed only when a log or at least one image is attached.
        if (string.IsNullOrWhiteSpace(message) && !includeLog && imageCount == 0)
        {
            return "의견을 입력하거나 진단 로그 또는 이미지를 선택하세요.";
        }

        return includeLog && (string.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath))
            ? "선택한 진단 로그를 찾을 수 없습니다."
            : null;
    }
}
