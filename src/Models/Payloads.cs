/*
 * Immutable positional records hold the fields of each teacher command, each tagged with a
 * CommandId; both quiz records carry QuizSessionId, QuestionIndex and RemainingLives, so a
 * question message can be tied to its quiz.
 */
namespace ClassroomStudentRunner.Models;

public sealed record OpenPresetPayload(string CommandId, string PresetId);

public sealed record OpenMiricanvasPayload(string CommandId, string PresetId, string TargetUrl);

public sealed record StartNaverLoginPayload(string CommandId, string LoginSessionId, string TargetOrigin);

/// <summary>
/// MaxSizeGb is a double, so a fractional limit such as 0.5 can be expressed.
/// </summary>
public sealed record ShowUploadPayload(string CommandId, string AssignmentId, string[] AcceptedExts, double MaxSizeGb);

public sealed record StartQuizPayload(string CommandId, string QuizSessionId, int LifePoints, int QuestionIndex, int RemainingLives);

public sealed record ShowQuizQuestionPayload(string CommandId, string QuizSessionId, int QuestionIndex, int RemainingLives, bool Eliminated);
