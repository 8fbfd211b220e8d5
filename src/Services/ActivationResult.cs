/*
 * Two immutable result values carry success flags and messages plus optional codes; each converts
 * implicitly from a tuple and deconstructs into its required fields only.
 */
namespace TelneVia.Services;

public readonly record struct ActivationResult(bool Success, string Message, string? Code = null, string? Remedy = null)
{
    public void Deconstruct(out bool success, out string message)
    {
        success = Success;
        message = Message;
    }

    /// <summary>
    /// Code and Remedy stay null when built from a tuple.
    /// </summary>
    public static implicit operator ActivationResult((bool Success, string Message) result) =>
        new(result.Success, result.Message);
}

public readonly record struct SignInResult(bool Ok, bool IsPro, string Message, string? Code = null)
{
    /// <summary>
    /// Omits Code, so deconstructing discards it.
    /// </summary>
    public void Deconstruct(out bool ok, out bool isPro, out string message)
    {
        ok = Ok;
        isPro = IsPro;
        message = Message;
    }

    public static implicit operator SignInResult((bool Ok, bool IsPro, string Message) result) =>
        new(result.Ok, result.IsPro, result.Message);
}
