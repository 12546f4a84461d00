using System;

namespace Melmedex.Tools.Common
{
    /// <summary>
    /// A byte count, shown in the largest unit that keeps it at or above 1 (B, KB, MB, GB, TB).
    /// </summary>
    public struct ByteSize
    {
        private static readonly string[] _units = { "B", "KB", "MB", "GB", "TB" };

        public ByteSize(long bytes)
        {
            Bytes = bytes;
        }

        public long Bytes { get; }

        public ByteSize AddBytes(long bytes)
        {
            return new ByteSize(Bytes + bytes);
        }

        public static bool operator <(ByteSize a, ByteSize b) => a.Bytes < b.Bytes;

        public static bool operator >(ByteSize a, ByteSize b) => a.Bytes > b.Bytes;

        /// <summary>
        /// 1536 bytes gives "1.5 KB".
        /// </summary>
        public override string ToString()
        {
            double value = Bytes;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < _units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + _units[unit];
        }
    }

    /// <summary>
    /// Bytes moved over a duration in milliseconds, shown per second.
    /// </summary>
    public class TransferRate
    {
        private ByteSize _size;
        private long _milliseconds;

        public TransferRate(ByteSize size, long milliseconds)
        {
            _size = size;
            _milliseconds = milliseconds;
        }

        public override string ToString()
        {
            // A zero duration counts as one millisecond, so the rate stays finite.
            var perSecond = new ByteSize((long)(_size.Bytes * 1000.0 / Math.Max(_milliseconds, 1)));
            return perSecond + "/s";
        }
    }

    /// <summary>
    /// What one folder transfer did.
    /// </summary>
    public class TransferData
    {
        public ByteSize BytesTransferred { get; set; }
        public int TransCount { get; set; }
        public int SkipCount { get; set; }
        public TransferRate Ratio { get; set; }
    }
}
