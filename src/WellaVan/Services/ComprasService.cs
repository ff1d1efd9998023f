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

    public CuentaProveedor CuentaCorriente(int proveedor, DateTime? desde, bool detalle) => throw new NotImplementedException();
}
