/*
 * Runs parameterized SQL Server commands as extension methods: Filas reads every row into a
 * dictionary keyed by column name, mapping database nulls to null and trimming string values, and
 * Ejecutar runs statements that return no rows.
 */
using Microsoft.Data.SqlClient;

namespace WellaVan.Services;

/// <summary>Las filas de una consulta, columna por columna, con los textos sin los espacios del final; y las que no devuelven filas.</summary>
internal static class Consultas
{
    /// <summary>
    /// Needs a connection that is already open, which stays with the caller; the reader is fully
    /// drained before returning, so the connection can take another command right away.
    /// </summary>
    public static List<Dictionary<string, object?>> Filas(this SqlConnection cn, string sql, params (string, object)[] parametros)
    {
        using var cmd = new SqlCommand(sql, cn);
        foreach (var (n, v) in parametros) cmd.Parameters.AddWithValue(n, v);
        using var r = cmd.ExecuteReader();
        var lista = new List<Dictionary<string, object?>>();
        while (r.Read())
            lista.Add(Enumerable.Range(0, r.FieldCount).ToDictionary(r.GetName, i => r.IsDBNull(i) ? null : r[i] is string t ? t.Trim() : r[i]));
        return lista;
    }

    /// <summary>
    /// A null tx runs the statement outside any transaction.
    /// </summary>
    public static void Ejecutar(this SqlConnection cn, SqlTransaction? tx, string sql, params (string, object)[] parametros)
    {
        using var cmd = new SqlCommand(sql, cn, tx);
        foreach (var (n, v) in parametros) cmd.Parameters.AddWithValue(n, v);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens and disposes its own connection; the rows are already in memory when it closes.
    /// </summary>
    public static List<Dictionary<string, object?>> Filas(string connectionString, string sql, params (string, object)[] parametros)
    {
        using var cn = new SqlConnection(connectionString);
        cn.Open();
        return cn.Filas(sql, parametros);
    }
}
