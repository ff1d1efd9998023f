using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace WellaVan.Services;

/// <summary>Compartir y mandar por mail los PDF, comprobantes emitidos y cuenta corriente de clientes.</summary>
public class ComprobantesWebService
{
    private readonly string _connectionString;
    private readonly IConfiguration _config;

    public ComprobantesWebService(IConfiguration configuration)
    {
        _config = configuration;
        _connectionString = configuration.GetConnectionString("TelsalixDb")!;
    }

    public class PdfGuardado
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public string Token { get; set; } = "";
        public string Cliente { get; set; } = "";
        public string Precelular { get; set; } = "";
        public string Celular { get; set; } = "";
        public string Numero { get; set; } = "";
        public decimal Total { get; set; }
    }

    public class CuentaResultado
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public decimal Saldo { get; set; }
        public List<object> Movimientos { get; set; } = new();
    }

    public PdfGuardado GuardarPdf(int nCom, long id, byte[] pdf, string quien, string? vendedor) => throw new NotImplementedException();
    public PdfGuardado GuardarPdfCuenta(string cliente, byte[] pdf, string quien) => throw new NotImplementedException();
    public (byte[]? pdf, string numero) PdfPorToken(string token) => throw new NotImplementedException();
    /// <summary>El cliente es de ese vendedor, o el vendedor cobra a todos los clientes (vendedores.cobra_todos).</summary>
    public bool VendedorPuedeVerCliente(string vendedor, string cliente)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        using var cmd = new SqlCommand(@"
            SELECT COUNT(*) FROM clientes c
            WHERE c.codigo = @cliente
              AND (c.vendedor = @vendedor OR EXISTS (SELECT 1 FROM vendedores v WHERE v.codigo = @vendedor AND ISNULL(v.cobra_todos, 0) = 1))", cn);
        cmd.Parameters.AddWithValue("@cliente", cliente ?? "");
        cmd.Parameters.AddWithValue("@vendedor", vendedor);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }
    public (bool ok, string error, List<string> mails) MailsDelComprobante(int nCom, long id, string? vendedor) => throw new NotImplementedException();
    public (bool ok, string error) EnviarPorMail(int nCom, long id, byte[] pdf, string email, string? vendedor) => throw new NotImplementedException();
    public List<object> TiposEmitidos() => throw new NotImplementedException();
    public (List<object>? filas, object? resumen, string error) Emitidos(int nCom, DateTime desde, DateTime hasta, string texto, string cliente, string? vendedor, int limite) => throw new NotImplementedException();
    public CuentaResultado Cuenta(string cliente, DateTime desde, IEnumerable<int> comps) => throw new NotImplementedException();
}
