/*
 * Byte offsets of the crash block's fields, with the error text capped at ErrorLimit characters.
 */
namespace TORMETRO.CrashReporter;

/// <summary>
/// Size is 16 + 2 × 2048 + 2 = 4114.
/// </summary>
public enum CrashLayout
{
    ThreadId = 0,
    ErrorLength = 4,
    ExceptionPointers = 8,
    ErrorText = 16,
    ErrorLimit = 2048,
    Size = 4114,
}
