/*
 * Result types for network time checks: TrustedTimeResult holds the overall outcome and
 * TrustedTimeSample one source's reading or error. Both are built only through factories that
 * convert times to UTC and replace null text, so Source, Error and Message are never null.
 */
using System;

namespace Elrivia.GhTutor.Licensing
{
    internal sealed class TrustedTimeResult
    {
        internal bool IsSuccess { get; private set; }
        internal DateTimeOffset UtcNow { get; private set; }
        internal TrustedTimeFailureKind FailureKind { get; private set; }
        internal string Message { get; private set; }

        /// <summary>
        /// Converting to UTC here lets callers compare UtcNow directly with other UTC values.
        /// </summary>
        internal static TrustedTimeResult Success(DateTimeOffset utcNow)
        {
            return new TrustedTimeResult
            {
                IsSuccess = true,
                UtcNow = utcNow.ToUniversalTime(),
                FailureKind = TrustedTimeFailureKind.None,
                Message = "联网校时成功"
            };
        }

        /// <summary>
        /// UtcNow stays at its default on failure, so IsSuccess must be checked before using it; a
        /// blank message is replaced by a default one.
        /// </summary>
        internal static TrustedTimeResult Unavailable(string message)
        {
            return new TrustedTimeResult
            {
                IsSuccess = false,
                FailureKind = TrustedTimeFailureKind.Unavailable,
                Message = string.IsNullOrWhiteSpace(message) ? "无法连接授权校时服务，请检查网络后重试。" : message
            };
        }

        internal static TrustedTimeResult Inconsistent(string message)
        {
            return new TrustedTimeResult
            {
                IsSuccess = false,
                FailureKind = TrustedTimeFailureKind.Inconsistent,
                Message = string.IsNullOrWhiteSpace(message) ? "联网时间源结果不一致，请稍后重试。" : message
            };
        }
    }

    internal sealed class TrustedTimeSample
    {
        internal string Source { get; private set; }
        internal bool IsSuccess { get; private set; }
        internal DateTimeOffset UtcNow { get; private set; }
        internal string Error { get; private set; }

        internal static TrustedTimeSample Success(string source, DateTimeOffset utcNow)
        {
            return new TrustedTimeSample
            {
                Source = source ?? string.Empty,
                IsSuccess = true,
                UtcNow = utcNow.ToUniversalTime()
            };
        }

        /// <summary>
        /// A failed sample leaves UtcNow at its default, and a null source or error is stored as an
        /// empty string.
        /// </summary>
        internal static TrustedTimeSample Failure(string source, string error)
        {
            return new TrustedTimeSample
            {
                Source = source ?? string.Empty,
                IsSuccess = false,
                Error = error ?? string.Empty
            };
        }
    }
}
