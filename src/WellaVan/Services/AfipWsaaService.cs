using Microsoft.Extensions.Configuration;

namespace WellaVan.Services;

/// <summary>Tickets de acceso del WSAA de la AFIP, uno por servicio.</summary>
public class AfipWsaaService
{
    private readonly IConfiguration _config;

    public AfipWsaaService(IConfiguration configuration)
    {
        _config = configuration;
    }

    public class TicketAcceso
    {
        public string Token { get; set; } = "";
        public string Sign { get; set; } = "";
        public DateTime Hasta { get; set; }
    }

    public TicketAcceso ObtenerTicketAcceso(string servicio) => throw new NotImplementedException();
    public object ConsultarEstado(string servicio) => throw new NotImplementedException();
}
