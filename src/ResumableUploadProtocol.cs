using System;
using System.Globalization;
using System.Linq;
using System.Net;
using Polly.Contrib.WaitAndRetry;

namespace QuareFen.Feedback
{
	/// <summary>
	///Byte-level rules of the Google GCS Resumable Uploads session (<c>PUT</c> + <c>resumable=true</c>),
	///kept free of <see cref="System.Net.Http"/> state so the offset/status maths can be tested in isolation.
	///</summary>
	public static class ResumableUploadProtocol
	{
		/// <summary>GCS requires every chunk but the last to be a multiple of 256 KiB.</summary>
		public const int ChunkAlignment = 256 * 1024;

		/// <summary>8 MiB — a multiple of <see cref="ChunkAlignment"/>.</summary>
		public const int DefaultChunkSize = 8 * 1024 * 1024;

		/// <summary>308 "Resume Incomplete": the ack for an intermediate chunk.</summary>
		public const int ResumeIncomplete = 308;

		private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(1);

		/// <summary>Upper bound on a single back-off wait — also caps a server <c>Retry-After</c>.</summary>
		public static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);

		/// <summary>
		///Rounds a requested chunk size down to a 256 KiB multiple, with a 256 KiB floor.
		///</summary>
		public static int AlignChunkSize(int requested)
		{
			// Zero and negative requests also get the 256 KiB floor.
			if (requested < ChunkAlignment)
			{
				return ChunkAlignment;
			}

			// For example, 10,000,000 leaves a remainder of 38,528 and rounds down to 9,961,472,
			// which is 38 × 256 KiB.
			int remainder = requested % ChunkAlignment;
			return remainder == 0 ? requested : requested - remainder;
		}

		/// <summary>
		///<c>Content-Range</c> header value for a chunk starting at <paramref name="offset"/> of
		///<paramref name="totalLength"/> bytes, e.g. <c>bytes 0-8388607/262144000</c>.
		///</summary>
		public static string FormatContentRange(long offset, long chunkLength, long totalLength)
		{
			// Assumes chunkLength is at least 1, because a zero length would make the end byte one
			// less than the offset.
			return string.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", offset, offset + chunkLength - 1, totalLength);
		}

		/// <summary>
		///Range probe that asks "what have you committed?" without sending any bytes:
		///<c>Content-Range: bytes */&lt;total&gt;</c> with an empty body.
		///</summary>
		public static string FormatOffsetQueryRange(long totalLength)
		{
			return string.Format(CultureInfo.InvariantCulture, "bytes */{0}", totalLength);
		}

		/// <summary>
		///Bytes committed so far, parsed from a <c>Range</c> header (<c>bytes=0-8388607</c>, 0-based inclusive):
		///the last byte of the range plus one. A missing or unparsable header means nothing committed.
		///</summary>
		public static long ParseCommittedOffset(string rangeHeader)
		{
			if (string.IsNullOrWhiteSpace(rangeHeader))
			{
				return 0;
			}

			// Only the text after the last dash is read, so the "bytes=" prefix and the start of
			// the range are never parsed.
			int dash = rangeHeader.LastIndexOf('-');
			// A trailing dash leaves no end byte to parse and counts as nothing committed.
			if (dash < 0 || dash == rangeHeader.Length - 1)
			{
				return 0;
			}

			if (!long.TryParse(rangeHeader.Substring(dash + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out long lastByte))
			{
				return 0;
			}

			// The Range end is inclusive, so "bytes=0-8388607" gives 8388608 committed bytes,
			// which is the next offset to send.
			return lastByte + 1;
		}

		/// <summary>Transient status codes worth another chunk attempt: 408, 429 and 5xx.</summary>
		public static bool IsRetryable(HttpStatusCode statusCode)
		{
			int code = (int)statusCode;
			return statusCode == HttpStatusCode.RequestTimeout
				|| statusCode == HttpStatusCode.TooManyRequests
				|| (code >= 500 && code <= 599);
		}

		/// <summary>404/410: the session is gone and must be recreated.</summary>
		public static bool IsSessionGone(HttpStatusCode statusCode)
		{
			return statusCode == HttpStatusCode.NotFound || statusCode == HttpStatusCode.Gone;
		}

		/// <summary>
		///Delay before the next chunk attempt. Honours a positive <paramref name="retryAfter"/> (capped at
		///<see cref="MaxRetryDelay"/>); otherwise takes the last value of an AWS-style <i>decorrelated-jitter</i>
		///back-off sequence.
		///</summary>
		public static TimeSpan GetRetryDelay(int attempt, TimeSpan? retryAfter)
		{
			if (retryAfter.HasValue && retryAfter.Value > TimeSpan.Zero)
			{
				// A Retry-After of zero or less is ignored and computed back-off is used instead.
				return retryAfter.Value < MaxRetryDelay ? retryAfter.Value : MaxRetryDelay;
			}

			// attempt is 0-based; the back-off generator takes a 1-based attempt count.
			int attemptNumber = Math.Max(attempt, 0) + 1;

			// The generator is asked for the whole sequence up to this attempt and only its last
			// value is used, so attempt 0 takes a one-element sequence and later attempts take
			// longer ones capped at MaxRetryDelay.
			TimeSpan[] delays = Backoff.AwsDecorrelatedJitterBackoff(
				FirstRetryDelay, MaxRetryDelay, attemptNumber, null, false).ToArray();

			// An empty sequence falls back to the first retry delay of one second.
			return delays.Length > 0 ? delays[delays.Length - 1] : FirstRetryDelay;
		}
	}
}
