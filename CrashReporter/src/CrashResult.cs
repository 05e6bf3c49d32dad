using System;
using System.IO;
using System.Text;

namespace TORMETRO.CrashReporter;

/// <summary>
/// What the game left of its crash, read from the block that CrashLayout describes.
/// </summary>
public sealed class CrashResult
{
    public int ThreadId { get; }
    /// <summary>
    /// Null when the game recorded no error text.
    /// </summary>
    public string? ErrorText { get; }

    private CrashResult(int threadId, string? errorText)
    {
        ThreadId = threadId;
        ErrorText = errorText;
    }

    public static CrashResult Read(string path)
    {
        byte[] block = File.ReadAllBytes(path);
        // The length counts UTF-16 characters and is capped, so a damaged length never reads past
        // the text's space in the block.
        int length = Math.Min(BitConverter.ToInt32(block, (int)CrashLayout.ErrorLength),
            (int)CrashLayout.ErrorLimit);
        return new CrashResult(BitConverter.ToInt32(block, (int)CrashLayout.ThreadId),
            length <= 0 ? null : Encoding.Unicode.GetString(block, (int)CrashLayout.ErrorText, length * 2));
    }
}
