using System.Diagnostics.CodeAnalysis;

namespace DravaRa.Launcher.Models;

/// <summary>
/// The outcome of one backend call: a value on success, an error otherwise. A struct, so
/// DrataZaAuthClient's local validation can answer null when the input passes.
/// </summary>
public readonly record struct ApiResult<T>(T? Value, ApiError? Error)
{
    [MemberNotNullWhen(true, nameof(Value))]
    [MemberNotNullWhen(false, nameof(Error))]
    public bool Succeeded => Error is null;

    public static ApiResult<T> Ok(T? value) => new(value, null);

    public static ApiResult<T> Fail(string code, string message) => new(default, new ApiError(code, message));

    /// <summary>A call that never reached the server, or timed out.</summary>
    public static ApiResult<T> Offline() => Fail("offline", "Unable to connect to DRAVARA servers.");
}

/// <summary>
/// A refused call: a stable code the launcher maps, and the message shown to the player. Also
/// the shape of the API's JSON error body.
/// </summary>
public sealed record ApiError(string Code, string Message);
