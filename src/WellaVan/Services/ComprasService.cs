using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace WellaVan.Services;

/// <summary>Compras: cuenta corriente de proveedores.</summary>
public class ComprasService
{
    private readonly string _connectionString;

    public ComprasService(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("TelsalixDb")!;
    }

    public class CuentaProveedor
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public decimal Saldo { get; set; }
    }

    /// <summary>
    /// Saldo del proveedor según las compras que graba el programa de escritorio: facturas y notas de débito suman,
    /// notas de crédito y pagos (nCom 3 y 8) restan, lo demás no cuenta; con desde, solo lo posterior.
    /// </summary>
    public CuentaProveedor CuentaCorriente(int proveedor, DateTime? desde, bool detalle)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        using var cmd = new SqlCommand(@"
            SELECT (SELECT COUNT(*) FROM proveedores WHERE codigo = @proveedor),
                   (SELECT ISNULL(SUM(CASE WHEN ncom IN (1, 2) THEN total WHEN ncom IN (3, 8) THEN -total ELSE 0 END), 0) FROM compras
                    WHERE proveedor = @proveedor AND (@desde IS NULL OR fecha >= @desde))", cn);
        cmd.Parameters.AddWithValue("@proveedor", proveedor);
        cmd.Parameters.AddWithValue("@desde", (object?)desde ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        r.Read();
        return r.GetInt32(0) == 0
            ? new CuentaProveedor { Error = "El proveedor no existe." }
            : new CuentaProveedor { Ok = true, Saldo = r.GetDecimal(1) };
    }
}
