/*
 * Formats timestamps as UTC ISO 8601 strings, dropping fractional seconds.
 */
using System;

namespace IxtaVex.Sdk;

public static class Extensions
{
    /// <summary>
    /// The "u" pattern separates date and time with a space, replaced here by T.
    /// </summary>
    public static string ToIso8601(this DateTimeOffset dateTime) =>
        dateTime.ToUniversalTime().ToString("u").Replace(" ", "T");
}
