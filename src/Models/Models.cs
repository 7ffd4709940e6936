/*
 * Sealed positional records that carry teacher commands to the student agent; they hold data only
 * and compare by value.
 */
namespace ClassroomStudentRunner.Models;

/// <summary>
/// CorrectAnswer and SubmittedAnswer are the only nullable members here, so readers must handle
/// null for either.
/// </summary>
public sealed record RevealQuizAnswerPayload(string CommandId, string QuizSessionId, int QuestionIndex, string? CorrectAnswer, string? SubmittedAnswer, bool IsCorrect, int RemainingLives, bool Eliminated);
public sealed record EndQuizPayload(string CommandId, string QuizSessionId);

public sealed record SetScreenshotIntervalPayload(string CommandId, int IntervalSeconds);

public sealed record StartScreenCaptureSessionPayload
(
    string CommandId,
    string SessionId,
    int DurationSeconds,
    int IntervalSeconds,
    int MaxSnapshotWidth,
    int JpegQuality
);

/// <summary>
/// Record equality compares AllowedDomains by array reference, so two presets with equal domain
/// lists in separate arrays are unequal.
/// </summary>
public sealed record SitePresetDto(string Id, string Label, string StartUrl, string[] AllowedDomains, string Mode, bool ReopenIfClosed);

/// <summary>
/// Unlike the command payloads, this record has no CommandId and is keyed by LoginSessionId.
/// </summary>
public sealed record LoginCredentialsDto(string LoginSessionId, string TargetOrigin, string Username, string Password);
