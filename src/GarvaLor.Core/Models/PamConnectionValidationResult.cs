/*
 * Validation outcome for PAM connection settings. It can only be built through Success (valid, no
 * errors) or Failure (invalid, carrying the caller's error list).
 */
namespace GarvaLor.Core.Models;

public sealed class PamConnectionValidationResult
{
    private PamConnectionValidationResult(
        bool isValid,
        IReadOnlyList<string> errors)
    {
        IsValid = isValid;
        Errors = errors;
    }

    public bool IsValid { get; }

    public IReadOnlyList<string> Errors { get; }

    public static PamConnectionValidationResult Success()
    {
        return new PamConnectionValidationResult(true, Array.Empty<string>());
    }

    /// <summary>
    /// The list is stored as given, with no check that it is non-empty.
    /// </summary>
    public static PamConnectionValidationResult Failure(
        IReadOnlyList<string> errors)
    {
        return new PamConnectionValidationResult(false, errors);
    }
}
