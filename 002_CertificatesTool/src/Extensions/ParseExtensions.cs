/*
 * String helpers for parsing option values: trimming spaces and quotes, tolerant parsing that
 * falls back to a given default, cutting text between markers, stripping characters, picking a
 * password finder and forming a long option name.
 */
using System;
using System.Linq;
using System.Text;
using Certificates.BouncyCastle;
using Org.BouncyCastle.OpenSsl;

namespace CertificatesTool.Extensions;

public static class ParseExtensions
{
    public static string TrimSpaceAndQuotes(this string text)
    {
        return text.Trim([ ' ', '\'', '"' ]);
    }

    public static DateTime ParseOrDefault(this string date, DateTime defaultValue)
    {
        if (DateTime.TryParse(date, out var parsedDateTime))
        {
            return parsedDateTime;
        }

        return defaultValue;
    }

    public static int? ParseOrDefault(this string value, int? defaultValue)
    {
        if (int.TryParse(value, out var parsedValue))
        {
            return parsedValue;
        }

        return defaultValue;
    }

    public static string? IfEmptyGetDefault(this string value, string? defaultValue)
    {
        if (string.IsNullOrEmpty(value))
        {
            return defaultValue;
        }

        return value;
    }

    public static TimeSpan ParseOrDefault(this string stamp, TimeSpan defaultValue)
    {
        if (TimeSpan.TryParse(stamp, out var result))
        {
            return result;
        }

        return defaultValue;
    }

    /// <summary>
    /// Returns the text after the first startWith up to the next endWith, or to the end when
    /// endWith is absent, and an empty string when startWith is missing; e.g. "CN=web,O=x" with
    /// "CN=" and "," finds start 0, moves it to 3, finds the comma at 6 and returns the 3
    /// characters "web".
    /// </summary>
    public static string SubStringRange(this string value, string startWith, string endWith)
    {
        var startIndex = value.IndexOf(startWith);
        if (startIndex == -1)
        {
            return string.Empty;
        }

        startIndex += startWith.Length;
        var endIndex = value.IndexOf(endWith, startIndex);
        if (endIndex >= 0)
        {
            endIndex -= startIndex;
            return value.Substring(startIndex, endIndex);
        }

        return value.Substring(startIndex);
    }

    /// <summary>
    /// Copies the runs between matched characters into the builder and skips each matched
    /// character; e.g. "a-b-" with '-' appends "a", then "b", and nothing after the final dash.
    /// </summary>
    public static string RemoveCharacters(this string text, char[] chars)
    {
        var sb = new StringBuilder(text.Length);
        int index;
        var start = 0;
        while ((index = text.IndexOfAny(chars, start)) >= 0)
        {
            if (index > start)
            {
                var substringPart = text.Substring(start, index - start);
                sb.Append(substringPart);
            }

            start = index + 1;
        }

        if (start < text.Length)
        {
            sb.Append(text.Substring(start));
        }

        return sb.ToString();
    }

    /// <summary>
    /// A null or empty path yields a finder built with a null password rather than a file-based
    /// one.
    /// </summary>
    public static IPasswordFinder GetFilePasswordFinderOrDefault(this string? pwdFile)
        => !string.IsNullOrEmpty(pwdFile) ? new FilePasswordFinder(pwdFile) : new PasswordFinder(null);

    public static string AsParam(this string longParamName) => $"--{longParamName}";
}
