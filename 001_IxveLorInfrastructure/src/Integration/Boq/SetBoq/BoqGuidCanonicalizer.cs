using System;

namespace IxveLor.Infrastructure.Integration.Boq.SetBoq;

/// <summary>
/// Canonicalizer for SetBoq identifiers and item UIDs.
/// Ensures all IDs meet the 32 uppercase HEX requirement.
/// </summary>
internal static class BoqGuidCanonicalizer
{
    /// <summary>
    /// Converts a .NET Guid to a 32-character uppercase HEX string.
    /// This method implements the SetBoq GUID encoding algorithm.
    /// </summary>
    /// <param name="guid">The .NET Guid to encode.</param>
    /// <returns>A 32-character uppercase HEX string.</returns>
    public static string ToSetBoqHex(Guid guid)
    {
        // Format GUID as string and uppercase
        var standardGuid = guid.ToString("N").ToUpperInvariant();

        // Reorder the hex digits according to the SetBoq byte ordering
        var span = new Span<char>(new char[32]);
        ReverseHexPairs(standardGuid.AsSpan(), span);
        
        return new string(span);
    }

    /// <summary>
    /// Parses a SetBoq 32-character hex string back to a .NET Guid.
    /// </summary>
    /// <param name="setBoqHex">A 32-character hex string from SetBoq.</param>
    /// <returns>The corresponding .NET Guid, or null if invalid.</returns>
    public static Guid? FromSetBoqHex(string? setBoqHex)
    {
        // Null, empty or any length other than 32 yields null rather than an exception. Hex
        // validity is checked later by the parse.
        if (string.IsNullOrEmpty(setBoqHex) || setBoqHex.Length != 32)
            return null;

        // The buffer is sized to the 32 characters guaranteed by the length check above.
        var span = new Span<char>(new char[32]);
        ReverseHexPairs(setBoqHex.AsSpan(), span);
        
        // TryParse accepts the 32-digit form without hyphens. Non-hex characters make it fail, so
        // the caller gets null instead of an exception.
        return Guid.TryParse(new string(span), out var guid) ? guid : null;
    }

    /// <summary>
    /// Reverses the byte order in hex string pairs.
    /// SetBoq stores GUIDs with a specific byte ordering.
    /// </summary>
    private static void ReverseHexPairs(ReadOnlySpan<char> input, Span<char> output)
    {
        // Process sections: 8 chars | 4 chars | 4 chars | remaining pairs
        ReverseSection(input.Slice(0, 8), output.Slice(0, 8));
        ReverseSection(input.Slice(8, 4), output.Slice(8, 4));
        ReverseSection(input.Slice(12, 4), output.Slice(12, 4));
        
        // Remaining 16 characters (8 bytes) - reverse as pairs
        for (int i = 16; i < 32; i += 2)
        {
            // In each of the last 16 positions, the two characters of every pair trade places.
            // Pairs are never moved relative to each other.
            output[i] = input[i + 1];
            output[i + 1] = input[i];
        }
    }

    /// <summary>
    /// Reverses a section of the hex string.
    /// </summary>
    private static void ReverseSection(ReadOnlySpan<char> input, Span<char> output)
    {
        for (int i = 0; i < input.Length; i++)
        {
            // The whole section is mirrored character by character, so "ABCD" becomes "DCBA".
            output[i] = input[input.Length - 1 - i];
        }
    }
}
