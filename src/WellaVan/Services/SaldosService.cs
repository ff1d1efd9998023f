/*
 * Keeps stored customer and supplier balance rows in step with their account statements and lists
 * the non-zero ones. Listar joins the balance table to its master table and, for customers, can
 * narrow the list to one seller's clients unless CobraTodos reports that the seller collects from
 * everyone. Reactualizar asks ComprobantesWebService for customers or ComprasService for suppliers
 * for a fresh balance per code. It writes that balance through GrabarSaldoCliente or
 * GrabarSaldoProveedor, each of which opens its own connection. Codigos supplies the full code
 * list when the whole master is to be refreshed.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace WellaVan.Services;

/// <summary>
/// Administración de los saldos cliente y proveedor en cliensaldos/provesaldos.
/// Reactualizar recalcula la cuenta corriente y graba la fila; listar trae
/// sólo los códigos con saldo ≠ 0.
/// </summary>
public class SaldosService
{
    private readonly string _connectionString;
    private readonly ComprobantesWebService _web;
    private readonly ComprasService _compras;

    public SaldosService(Microsoft.Extensions.Configuration.IConfiguration configuration,
                         ComprobantesWebService web, ComprasService compras)
    {
        _connectionString = configuration.GetConnectionString("TelsalixDb")!;
        _web = web;
        _compras = compras;
    }

    public class FilaSaldo
    {
        public string Codigo { get; set; } = "";
        public string Descrip { get; set; } = "";
        public string Documento { get; set; } = "";
        public decimal Saldo { get; set; }
        /// <summary>false = dado de baja.</summary>
        public bool Activado { get; set; } = true;
    }

    public List<FilaSaldo> Listar(string tipo, string? vendedor)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();

        string sql;
        // Only the exact value "proveedores" selects suppliers; any other tipo, including null,
        // falls through to customers.
        if (tipo == "proveedores")
        {
            // Supplier codes are cast to varchar so both queries fill FilaSaldo.Codigo as a
            // string.
            sql = @"
                    SELECT CAST(p.codigo AS varchar(10)) AS codigo, p.descrip, ISNULL(p.documento, '') AS documento,
                           s.saldo, ISNULL(p.activado, 0) AS activado
                    FROM provesaldos s
                    INNER JOIN proveedores p ON p.codigo = s.codigo
                    WHERE ISNULL(s.saldo, 0) <> 0";
        }
        else
        {
            sql = @"
                    SELECT c.codigo, c.descrip, ISNULL(c.documento, '') AS documento,
                           s.saldo, ISNULL(c.activado, 0) AS activado
                    FROM cliensaldos s
                    INNER JOIN clientes c ON c.codigo = s.codigo
                    WHERE ISNULL(s.saldo, 0) <> 0";
            // Vendedor: sólo ve a sus clientes, salvo los que cobran de todos, que ven todos.
            if (vendedor != null && !CobraTodos(cn, vendedor))
                sql += " AND c.vendedor = @v";
        }
        // Rows come out by ascending balance, so the most negative balances are listed first.
        using var cmd = new SqlCommand(sql + " ORDER BY s.saldo", cn);
        // @v is added whenever vendedor is non-null, even when the seller filter was not appended
        // (supplier query or a seller who collects from all); the query then simply does not
        // reference it.
        if (vendedor != null) cmd.Parameters.AddWithValue("@v", vendedor);

        var lista = new List<FilaSaldo>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // activado was already turned into 0 when null, so a missing flag reads as inactive
            // and only exactly 1 counts as active, replacing the class default of true.
            lista.Add(new FilaSaldo
            {
                Codigo = rd["codigo"].ToString()!.Trim(),
                Descrip = rd["descrip"] == DBNull.Value ? "" : rd["descrip"].ToString()!.Trim(),
                Documento = rd["documento"].ToString()!.Trim(),
                Saldo = rd["saldo"] == DBNull.Value ? 0 : Convert.ToDecimal(rd["saldo"]),
                Activado = Convert.ToInt32(rd["activado"]) == 1
            });
        }
        return lista;
    }

    /// <summary>
    /// Indica si el vendedor cobra a todos los clientes (vendedores.cobra_todos).
    /// </summary>
    private static bool CobraTodos(Microsoft.Data.SqlClient.SqlConnection cn, string vendedor)
    {
        try
        {
            // A seller with no row or a null cobra_todos yields false, so their customer list
            // stays filtered.
            using var cmd = new SqlCommand("SELECT ISNULL(cobra_todos, 0) FROM vendedores WHERE codigo = @v", cn);
            cmd.Parameters.AddWithValue("@v", vendedor);
            var val = cmd.ExecuteScalar();
            return val != null && val != DBNull.Value && Convert.ToInt32(val) == 1;
        }
        catch (Microsoft.Data.SqlClient.SqlException)
        {
            // Any SqlException lands here, so the seller is then restricted to their own
            // customers.
            return false; // vendedores.cobra_todos no existe en instalaciones viejas
        }
    }

    /// <summary>Todos los códigos del maestro, en orden.</summary>
    public List<string> Codigos(string tipo)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        // Both lists are ordered by description rather than code, and null codes are skipped when
        // reading.
        var sql = tipo == "proveedores"
            ? "SELECT CAST(codigo AS varchar(10)) FROM proveedores ORDER BY descrip"
            : "SELECT codigo FROM clientes ORDER BY descrip";
        using var cmd = new SqlCommand(sql, cn);
        var lista = new List<string>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) if (rd[0] != DBNull.Value) lista.Add(rd[0].ToString()!.Trim());
        return lista;
    }

    /// <summary>
    /// Reactualiza los códigos dados. Devuelve (ok, errores por código). comps se
    /// pasa al cálculo de la cuenta de los clientes.
    /// </summary>
    public (int ok, List<string> errores) Reactualizar(string tipo, IEnumerable<string> codigos, IEnumerable<int>? comps)
    {
        var errores = new List<string>();
        int ok = 0;
        // A null comps becomes an empty list, which is what the customer account computation then
        // receives.
        var comp = comps?.ToList() ?? new List<int>();

        // Blank codes are dropped and duplicates handled once; for example ["1", " ", "1", "2"]
        // processes only 1 and 2.
        foreach (var cod in codigos.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct())
        {
            try
            {
                if (tipo == "proveedores")
                {
                    // A supplier code that is not an integer is skipped silently: it neither
                    // raises ok nor adds an error.
                    if (!int.TryParse(cod, out var c)) continue;
                    var cta = _compras.CuentaCorriente(c, null, false);
                    if (!cta.Ok) { errores.Add(cod + ": " + cta.Error); continue; }
                    GrabarSaldoProveedor(c, cta.Saldo);
                }
                else
                {
                    // The account is requested with 1900-01-01 as its from-date, and the resulting
                    // Saldo is what gets stored.
                    var cta = _web.Cuenta(cod, new DateTime(1900, 1, 1), comp);
                    if (!cta.Ok) { errores.Add(cod + ": " + cta.Error); continue; }
                    GrabarSaldoCliente(cod, cta.Saldo);
                }
                // ok counts only codes whose balance was written; failures, reported or thrown, go
                // into errores as "code: message" and the loop carries on.
                ok++;
            }
            catch (Exception e) { errores.Add(cod + ": " + e.Message); }
        }
        return (ok, errores);
    }

    private void GrabarSaldoCliente(string codigo, decimal saldo)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        // An existing row is always overwritten, even with zero, but a new row is inserted only
        // for a non-zero balance, so a code without a row and with zero balance stays absent.
        using var cmd = new SqlCommand(@"
                IF EXISTS (SELECT 1 FROM cliensaldos WHERE codigo = @c)
                    UPDATE cliensaldos SET saldo = @s WHERE codigo = @c
                ELSE IF @s <> 0
                    INSERT INTO cliensaldos (codigo, facturado, saldo) VALUES (@c, 0, @s)", cn);
        cmd.Parameters.AddWithValue("@c", codigo);
        cmd.Parameters.AddWithValue("@s", saldo);
        cmd.ExecuteNonQuery();
    }

    private void GrabarSaldoProveedor(int codigo, decimal saldo)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        // Same rule as for customers; a new supplier row starts with saldoant 0 and fechasaldoant
        // 1900-01-01.
        using var cmd = new SqlCommand(@"
                IF EXISTS (SELECT 1 FROM provesaldos WHERE codigo = @c)
                    UPDATE provesaldos SET saldo = @s WHERE codigo = @c
                ELSE IF @s <> 0
                    INSERT INTO provesaldos (codigo, saldoant, fechasaldoant, saldo) VALUES (@c, 0, '19000101', @s)", cn);
        cmd.Parameters.AddWithValue("@c", codigo);
        cmd.Parameters.AddWithValue("@s", saldo);
        cmd.ExecuteNonQuery();
    }
}
