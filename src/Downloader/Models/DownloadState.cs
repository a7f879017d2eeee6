/*
 * Defines the download lifecycle states and the snapshot type the downloader reports. The snapshot
 * has a fraction-of-total progress and a byte-size formatter used by its text form.
 */
namespace Saturn.Downloader.Models{
    public enum DownloadState
    {
        Pending,
        Downloading,
        TransientError,
        PermanentError,
        Completed
    }

    public class Statistics
    {
        public DownloadState State { get; set; }
        public long BytesDownloaded { get; set; }
        public long TotalBytes { get; set; }
        /// <summary>
        /// BytesDownloaded is divided by TotalBytes, so 2500 of 5000 gives 0.5; while the total is
        /// unknown (0), the result is 0.
        /// </summary>
        public double Progress
        {
            get
            {
                if (TotalBytes == 0)
                    return 0;

                return (double)BytesDownloaded / TotalBytes;
            }
        }
        public double SpeedBytesPerSecond { get; set; }
        public string LocalPath { get; set; }

        public static string BytesToString(double byteCount)
        {
            string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" }; //Longs run out around EB
            if (byteCount == 0)
                return "0 " + suf[0];             
            try
            {
                double bytes = Math.Abs(byteCount);
                // The exponent is the floor of the base-1024 logarithm: 1536 gives 1.058, so place
                // is 1 and the text is 1.5 KB. A magnitude below 1 gives a negative exponent,
                // Convert rejects it, and the catch returns "Unknown B".
                uint place = Convert.ToUInt32(Math.Floor(Math.Log(bytes, 1024)));
                double num = Math.Round(bytes / Math.Pow(1024, place), 2);
                place = Math.Max((uint)0, place);
                place = Math.Min(place, (uint)suf.Length - 1);
                // The sign is restored after scaling, so -2048 prints as "-2 KB"; the number is
                // concatenated using the current culture's decimal separator.
                double truncNum = Math.Sign(byteCount) * num;
                return ((truncNum) + " " + suf[place]);
            }
            catch (Exception)
            {
                return "Unknown B";
            }
        }

        public override string ToString()
        {
            return $"{State} {Progress} ({BytesToString(BytesDownloaded)} / {BytesToString(TotalBytes)}) - {BytesToString(SpeedBytesPerSecond)}/s";
        }
    }
}
