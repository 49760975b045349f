namespace ForgeAudio;

/// <summary>A value, or the failure that kept it from being made.</summary>
internal readonly struct Result<T>
{
    private Result(bool success, T value, AudioFailure error)
    {
        Success = success;
        Value = value;
        Error = error;
    }

    internal bool Success { get; }

    /// <summary>The default of T when the result failed.</summary>
    internal T Value { get; }

    /// <summary>The default (no failure) when the result succeeded.</summary>
    internal AudioFailure Error { get; }

    internal static Result<T> Ok(T value) => new(true, value, default);

    internal static Result<T> Fail(AudioError code, string detail) => new(false, default!, new AudioFailure(code, detail));
}
