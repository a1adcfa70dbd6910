/*
 * Normalizes free text for the UI. Runs of whitespace and control characters become single spaces,
 * the ends are trimmed and the length is capped. Returns null when no visible character remains.
 */
using System.Text;

namespace GarvaLor.App.Presentation.ViewModels;

internal static class DisplayText
{
    public const int MaxLength = 80;

    public static string? Clean(string? value, int maxLength = MaxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var result = new StringBuilder(Math.Min(value.Length, maxLength));
        // Starting at true drops leading whitespace, and later a space is written only right after
        // a visible character. So "  a\t\n b " becomes "a b".
        var pendingSpace = true;
        foreach (var character in value)
        {
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                if (!pendingSpace)
                {
                    result.Append(' ');
                    pendingSpace = true;
                }
            }
            else
            {
                result.Append(character);
                pendingSpace = false;
            }

            // Each pass appends at most one character, so stopping here keeps the result within
            // maxLength. A space left at the cut point is removed by Trim below.
            if (result.Length >= maxLength)
            {
                break;
            }
        }

        var cleaned = result.ToString().Trim();
        return cleaned.Length == 0 ? null : cleaned;
    }
}
