/*
 * Declares immutable positional records for each message body exchanged with the agent. Each gets
 * value equality from the record type. They hold no logic, so nothing here validates sizes,
 * indexes or formats.
 */
namespace ClassroomStudentRunner.Models;

public sealed record NaverLoginResultPayload(string LoginSessionId, string State, string Detail);
public sealed record UploadProgressPayload(string UploadId, long SentBytes, long TotalBytes);
public sealed record UploadCompletedPayload(string UploadId, string SavedPath, string Sha256);
/// <summary>
/// AnsweredAt is a plain string, so any timestamp text passes through unparsed.
/// </summary>
public sealed record QuizAnswerPayload(string DeviceId, string QuizSessionId, int QuestionIndex, string Answer, string AnsweredAt);
public sealed record ErrorPayload(string Code, string Message, string Detail);
public sealed record LockScreenPayload(string CommandId, int LeaseMs, string Message);
public sealed record UnlockScreenPayload(string CommandId);
public sealed record ShowClassMemoPayload(string CommandId, string Title, string Body, string UpdatedAt);
