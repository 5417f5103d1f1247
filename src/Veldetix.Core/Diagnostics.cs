namespace Veldetix.Core;

// Error handling & diagnostics. Nothing propagates past the
// command boundary in raw form: compile errors come back as structured diagnostics; builder
// exceptions become Success=false + stable error code; the UI thread is NEVER left hung.

/// <summary>
/// One structured compiler diagnostic: stable code + LLM-friendly message +
/// line/column in the wrapped generated source. Never a raw Roslyn dump.
/// </summary>
public sealed record CompileDiagnostic(string Code, string Message, string Severity, int Line, int Column);

/// <summary>Compile outcome: either an assembly emitted, or structured diagnostics.</summary>
public sealed record CompileResult(bool Success, CompileDiagnostic[] Diagnostics, long CompileMs, byte[] Bytes)
{
    /// <summary>
    /// Successful results always carry an empty diagnostics array rather than null, so callers can
    /// iterate Diagnostics without checking Success first.
    /// </summary>
    public static CompileResult Ok(byte[] bytes, long compileMs) =>
        new(true, System.Array.Empty<CompileDiagnostic>(), compileMs, bytes);

    /// <summary>
    /// Failed results carry an empty byte array rather than null, so reading Bytes never needs a
    /// null check.
    /// </summary>
    public static CompileResult Fail(CompileDiagnostic[] diagnostics, long compileMs) =>
        new(false, diagnostics, compileMs, System.Array.Empty<byte>());
}

/// <summary>
/// Internal exception carrying a stable error-catalog code. Builder methods throw
/// this; the command boundary translates it (or any other exception) via
/// <see cref="ErrorModel.Translate"/>.
/// </summary>
public sealed class DslException : System.Exception
{
    public string Code { get; }

    /// <summary>The structured compile diagnostics when the error is a failed compile.</summary>
    public CompileDiagnostic[] Diagnostics { get; init; } = System.Array.Empty<CompileDiagnostic>();

    public DslException(string code, string message) : base(message)
    {
        Code = code;
    }
}

/// <summary>
/// The error taxonomy rendered at the command boundary. Every exception maps to a
/// stable code prefix (LLMs key off the prefix).
/// </summary>
public static class ErrorModel
{
    /// <summary>Map any exception to a stable (code, message) pair for the SYS banner.</summary>
    public static (string code, string message) Translate(System.Exception ex)
    {
        // Arms are tried top to bottom, so a DslException keeps its own code. Subtypes follow
        // their base arm: ArgumentNullException maps to ARG_INVALID and ObjectDisposedException to
        // ENGINE. Anything unmatched becomes INTERNAL, prefixed with its type name, e.g.
        // "NullReferenceException: ...".
        return ex switch
        {
            DslException d => (d.Code, d.Message),
            System.TimeoutException e => ("UI_TIMEOUT", e.Message),
            System.Collections.Generic.KeyNotFoundException e => ("REF_UNKNOWN", e.Message),
            System.FormatException e => ("ARG_FORMAT", e.Message),
            System.ArgumentException e => ("ARG_INVALID", e.Message),
            System.InvalidOperationException e => ("ENGINE", e.Message),
            _ => ("INTERNAL", ex.GetType().Name + ": " + ex.Message)
        };
    }
}
