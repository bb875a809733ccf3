using System;

namespace ixviLor {
    /// <summary>
    /// Tag statistics of one antenna, or of the whole device.
    ///
    /// The reader answers "TagStats?" with one line an antenna:
    ///     A&lt;antenna&gt;, reads, unique reads, failed reads, writes, failed writes,
    ///                  locks, failed locks, kills, failed kills
    /// e.g. "A0, 12, 3, 0, 2, 1, 1, 0, 0, 0": the first field is the antenna's name,
    /// the nine counters follow it, separated by commas.
    /// </summary>
    public class AlienStatistics {

        private readonly string msName;
        private readonly long[] maCounters = new long[9];

        /// <summary>
        /// Parses one "A&lt;antenna&gt;" line of the reader's "TagStats?" answer.
        /// </summary>
        public AlienStatistics(string line) {
            string[] fields = line.Split(',');
            if (!line.StartsWith("A") || fields.Length != 10) {
                throw new Exception("Invalid statistics line: " + line);
            }
            msName = fields[0].Trim();
            for (int i = 0; i < 9; i++) {
                maCounters[i] = long.Parse(fields[i + 1].Trim());
            }
        }

        public AlienStatistics(string name, long readCount, long uniqueReadCount, long failedReadCount,
            long writeCount, long failedWriteCount, long lockCount, long failedLockCount,
            long killCount, long failedKillCount) {
            msName = name;
            maCounters = new long[] { readCount, uniqueReadCount, failedReadCount, writeCount, failedWriteCount,
                lockCount, failedLockCount, killCount, failedKillCount };
        }

        public string Name { get { return msName; } }
        public long ReadCount { get { return maCounters[0]; } }
        public long UniqueReadCount { get { return maCounters[1]; } }
        public long FailedReadCount { get { return maCounters[2]; } }
        public long WriteCount { get { return maCounters[3]; } }
        public long FailedWriteCount { get { return maCounters[4]; } }
        public long LockCount { get { return maCounters[5]; } }
        public long FailedLockCount { get { return maCounters[6]; } }
        public long KillCount { get { return maCounters[7]; } }
        public long FailedKillCount { get { return maCounters[8]; } }
    }
}
