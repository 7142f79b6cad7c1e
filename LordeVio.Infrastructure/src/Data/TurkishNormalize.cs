/*
 * Folds text to lowercase invariant form, then replaces the Turkish letters ı, İ, ş, ğ, ü, ö and ç
 * with plain Latin letters.
 */
using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;

namespace LordeVio.Infrastructure.Data;

public static class TurkishNormalize
{
    public static string Normalize(string text)
    {
        // Null or empty input yields an empty string, not null.
        if (string.IsNullOrEmpty(text))
            return "";
        // Example: "Çiğ Köfte" lowercases to "çiğ köfte", then maps to "cig kofte".
        return new string(text.ToLowerInvariant().Select(c => c switch
        {
            'ı' => 'i',
            'İ' => 'i',
            'ş' => 's',
            'ğ' => 'g',
            'ü' => 'u',
            'ö' => 'o',
            'ç' => 'c',
            _ => c
        }).ToArray());
    }
}
