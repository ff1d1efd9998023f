using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using ObvoDex.Models;

namespace WellaVan.Services;

/// <summary>Ventas y recibos de la web: numeración, letra, grabación y consultas auxiliares.</summary>
public class ComprobantesService
{
    private readonly string _connectionString;

    public ComprobantesService(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("TelsalixDb")!;
    }

    public class ReciboDTO
    {
        public string IdCliente { get; set; } = "";
        public string IdVendedor { get; set; } = "0000000";
        public List<ComprobantePagoDTO> Pagos { get; set; } = [];
    }

    public class EmisorResultado
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public string? VendedorForzado { get; set; }
        public int UsuarioCodigo { get; set; }
    }

    public class GuardarResultado
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public long Id { get; set; }
        public string Numero { get; set; } = "";
        public string NFiscal { get; set; } = "";
        public string Letra { get; set; } = "";
        public decimal Total { get; set; }
        public decimal Debe { get; set; }
    }

    /// <summary>Sin CAE y con letra X: todo lo que no es factura, nota de débito o nota de crédito.</summary>
    public static bool EsNoFiscal(int nCom) => nCom is not (1 or 2 or 3);

    public (bool ok, int numero, string formateado, string error) ConsultarProximoNumeroInterno(int nCom, string letra) => throw new NotImplementedException();
    public List<object> ObtenerTiposComprobanteWeb() => throw new NotImplementedException();
    public string PreviewLetra(string idCliente) => throw new NotImplementedException();
    public List<object> ObtenerMediosDePago() => throw new NotImplementedException();
    public List<object> ObtenerTarjetas() => throw new NotImplementedException();
    public List<object> ObtenerBancos() => throw new NotImplementedException();
    public List<object> ObtenerPlanesProducto(int producto) => throw new NotImplementedException();
    public (bool disponible, string caja, string movimiento, string detalle) ChequearChequeDisponible(int bancoId, string talon) => throw new NotImplementedException();
    public EmisorResultado ResolverEmisor(string tipo, string codigo) => throw new NotImplementedException();
    public GuardarResultado GuardarComprobante(ComprobanteDTO dto, int usuarioCodigo) => throw new NotImplementedException();
    public bool PideCaePorPagoDigital(int nCom, long id) => throw new NotImplementedException();
    public GuardarResultado GuardarRecibo(ReciboDTO dto, int usuarioCodigo) => throw new NotImplementedException();
}
