/*
 * Declares a two-value mode enum whose default, zero, is VideoMp4.
 */
namespace ClassroomStudentRunner.Services;

public enum YouTubeDownloadMode
{
    VideoMp4,
    AudioMp3
}
