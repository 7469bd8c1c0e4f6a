using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DralaDor.Core.Interfaces;
using DralaDor.Core.Models;

namespace DralaDor.Api.Ceo;

public sealed class CeoApiException : Exception
{
    public CeoErrorKind Kind { get; }
    public int? StatusCode { get; }
    public CeoApiException(CeoErrorKind kind, int? status, string message, Exception? inner = null)
        : base(message, inner) { Kind = kind; StatusCode = status; }
}
