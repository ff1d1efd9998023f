/*
 * Extension mapping null or empty strings to null; other strings, including whitespace, pass
 * through.
 */
using WellaVan.Models;
using Microsoft.Data.SqlClient;

namespace WellaVan.Services
{
    internal static class LogisticaTextoExt
    {
        public static string? NullSiVacio(this string? s) => string.IsNullOrEmpty(s) ? null : s;
    }
}
