namespace Saturn.Utilities;

internal static class FileSize
{
    internal const ulong Byte = 1;
    internal const ulong Kilobyte = Byte * 1024;
    internal const ulong Megabyte = Kilobyte * 1024;
    internal const ulong Gigabyte = Megabyte * 1024;
    internal const ulong Terabyte = Gigabyte * 1024;

    public static int GetOptimalBufferSize(long fileSize)
    {
        // Zero or negative sizes return here, before Log10, which would give negative infinity or
        // NaN for them.
        if (fileSize <= 0) return 81920; // Default 80KB for unknown sizes

        // Bands are decimal powers of ten, not the binary constants above: 5,000,000 bytes gives
        // about 6.7, so 256KB.
        var logSize = Math.Log10(fileSize);

        return logSize switch
        {
            < 6 => 81920, // < 1MB: 80KB
            < 7 => 262144, // 1MB-10MB: 256KB
            < 8 => 524288, // 10MB-100MB: 512KB
            < 9 => 1048576, // 100MB-1GB: 1MB
            < 10 => 2097152, // 1GB-10GB: 2MB
            < 11 => 4194304, // 10GB-100GB: 4MB
            < 12 => 8388608, // 100GB-1TB: 8MB
            _ => 16777216 // >1TB: 16MB
        };
    }
}
