/*
 * Collects usage statistics: six public counters that callers increment directly, running totals
 * per key that are accumulated through Add, and timing samples that callers append through
 * Samples. Snapshot gathers all of them into one anonymous object, with the ten samples that have
 * the largest TotalTicks.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;

namespace HmiExport
{
    /// <summary>
    /// 사용 통계 집계 (카운터, 키별 누적값, 타이밍 샘플)
    /// </summary>
    public class UsageReport
    {
        public int FailureCount;
        public int RetryCount;
        public int TimeoutCount;
        public int ErrorCount;
        public int WarningCount;
        public int InfoCount;

        private readonly Dictionary<string, long> _totals = new Dictionary<string, long>();
        private readonly List<UsageSample> _samples = new List<UsageSample>();

        public Dictionary<string, long> Totals
        {
            get { return _totals; }
        }

        public List<UsageSample> Samples
        {
            get { return _samples; }
        }

        /// <summary>
        /// 키별 누적값에 값을 더함
        /// </summary>
        public void Add(string key, long value)
        {
            long current;
            // A missing key starts from zero, so calling Add("x", 5) twice leaves 10.
            Totals[key] = (Totals.TryGetValue(key, out current) ? current : 0L) + value;
        }

        /// <summary>
        /// 현재 통계 요약 (총 소요 시간 기준 상위 10개 샘플 포함)
        /// </summary>
        public object Snapshot()
        {
            // Totals is handed out as the live dictionary, so later Add calls still show through
            // this object. TopSamples is copied into a list when Snapshot runs. It holds fewer
            // than ten entries when fewer samples exist, and samples with equal TotalTicks keep
            // their list order.
            return new
            {
                SampleCount = Samples.Count,
                FailureCount,
                RetryCount,
                TimeoutCount,
                ErrorCount,
                WarningCount,
                InfoCount,
                Totals,
                TopSamples = Samples
                    .OrderByDescending(s => s.TotalTicks)
                    .Take(10)
                    .Select(s => new
                    {
                        s.Label,
                        s.TotalTicks,
                        s.MinTicks,
                        s.LastTicks,
                        s.Hits,
                        s.Misses
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// 라벨별 타이밍 샘플
        /// </summary>
        public sealed class UsageSample
        {
            public string Label { get; set; } = "";
            public long TotalTicks { get; set; }
            public long MinTicks { get; set; }
            public long LastTicks { get; set; }
            public int Hits { get; set; }
            public int Misses { get; set; }
        }
    }
}
