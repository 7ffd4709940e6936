/*
 * Two positional records with value equality carry download progress updates and the finished
 * download's details.
 */
using System.Net.Http;
using System.Text.Json;

namespace ClassroomStudentRunner.Services;

public sealed record YouTubeDownloadProgress(
    double? Percent,
    string Message,
    string? Detail = null);

public sealed record YouTubeDownloadResult(
    string FilePath,
    string Title,
    long SizeBytes);
