/*
 * Wraps a CEO API failure as an exception tagged with an error kind and an optional HTTP status,
 * so callers can branch on the kind instead of parsing the message.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DralaDor.Core.Models;

namespace DralaDor.Api.Ceo;

public sealed class CeoApiException : Exception
{
    public CeoErrorKind Kind { get; }
    /// <summary>
    /// Nullable, so a failure can be raised without any HTTP status.
    /// </summary>
    public int? StatusCode { get; }
    public CeoApiException(CeoErrorKind kind, int? status, string message, Exception? inner = null)
        : base(message, inner) { Kind = kind; StatusCode = status; }
}

/// <summary>CEO 接口错误的种类（界面按种类给出提示）。</summary>
public enum CeoErrorKind
{
    Unknown,
    Network,
    Unauthorized,
    BadRequest,
    TooLong,
    NotFound,
    RateLimited,
    QuotaExceeded,
    NotConfigured,
    RelayFailed,
}
