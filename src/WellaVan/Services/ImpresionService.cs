using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace WellaVan.Services;

/// <summary>Datos para imprimir comprobantes desde la web.</summary>
public class ImpresionService
{
    private readonly string _connectionString;

    public ImpresionService(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("TelsalixDb")!;
    }

    public class Parametros
    {
        public int NCom { get; set; }
        public long Id { get; set; }
        public int Cuenta { get; set; }
        public int CuentaSerie { get; set; }
        public bool Listas { get; set; }
        public int Sucursal { get; set; }
    }

    public object? Obtener(Parametros p, out string error) => throw new NotImplementedException();
    public List<object> ItemsVarios(IEnumerable<(int NCom, long Id)> comprobantes) => throw new NotImplementedException();
}
