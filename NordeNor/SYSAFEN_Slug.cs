using System;
using System.Collections.Generic;

namespace NordeNor;

/// <summary>
/// Produces stable filesystem-safe keys derived from names.
/// Intended for folder names, not for display.
/// </summary>
public static class SYSAFEN_Slug
{
    /// <summary>
    /// Only ASCII a-z and 0-9 survive. Each run of other characters, including non-ASCII letters,
    /// becomes one underscore, and edge underscores are removed. For example, "RSI Cross (v2)!"
    /// becomes "rsi_cross_v2".
    /// </summary>
    public static string ToKey(string? value, string fallback)
    {
        // The fallback is validated even when value is usable, so a blank fallback always throws.
        if (string.IsNullOrWhiteSpace(fallback))
        {
            throw new ArgumentException("fallback is required.", nameof(fallback));
        }

        // Normalize: lower-case, convert any non-alphanumeric run to underscore, trim underscores.
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var chars = new List<char>(value.Length);
        bool lastWasUnderscore = false;

        foreach (char ch in value.Trim().ToLowerInvariant())
        {
            bool isAlphaNum =
                (ch >= 'a' && ch <= 'z') ||
                (ch >= '0' && ch <= '9');

            if (isAlphaNum)
            {
                chars.Add(ch);
                lastWasUnderscore = false;
                continue;
            }

            // Any other character becomes an underscore separator (collapse repeats).
            if (!lastWasUnderscore)
            {
                chars.Add('_');
                lastWasUnderscore = true;
            }
        }

        string key = new string(chars.ToArray()).Trim('_');

        // Input made only of separators, such as "äöü" or "---", ends up empty and returns the
        // fallback.
        return key.Length == 0 ? fallback : key;
    }
}
