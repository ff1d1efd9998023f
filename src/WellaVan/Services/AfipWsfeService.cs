using Microsoft.Extensions.Configuration;

namespace WellaVan.Services;

/// <summary>CAE de la AFIP (WSFE) para los comprobantes fiscales.</summary>
public class AfipWsfeService
{
    private readonly IConfiguration _config;
    private readonly AfipWsaaService _wsaa;

    public AfipWsfeService(IConfiguration configuration, AfipWsaaService wsaa)
    {
        _config = configuration;
        _wsaa = wsaa;
    }

    public class CaeResultado
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public string Cae { get; set; } = "";
        public DateTime? CaeVencimiento { get; set; }
        public string NumeroAsignado { get; set; } = "";
        public List<string> AvisosAfip { get; set; } = new();
    }

    public CaeResultado SolicitarCae(int nCom, long facId) => throw new NotImplementedException();
}
