using System;
using System.Collections.Generic;

namespace QuareFen.FaultHandling
{
    /// <summary>
    /// The delays to wait between attempts, from Polly.Contrib.WaitAndRetry.
    /// </summary>
    public static class Backoff
    {
        /// <summary>
        /// Gets the delays of an AWS-style decorrelated-jitter back-off, one for each retry.
        /// </summary>
        public static IEnumerable<TimeSpan> AwsDecorrelatedJitterBackoff(TimeSpan minDelay, TimeSpan maxDelay, int retryCount, int? seed, bool fastFirst)
        {
            return Polly.Contrib.WaitAndRetry.Backoff.AwsDecorrelatedJitterBackoff(minDelay, maxDelay, retryCount, seed, fastFirst);
        }
    }
}
