using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace WellaVan.Services;

public class LoginResultado
{
    public string Tipo { get; set; } = "";
    public bool SinPermisoWeb { get; set; }
    public string Empresa { get; set; } = "";
    public int IdCliente { get; set; }
    public string CodigoCliente { get; set; } = "";
    public string RazonSocial { get; set; } = "";
    public decimal Saldo { get; set; }
    public int ListaPrecios { get; set; }
    public string ListaNombre { get; set; } = "";
    public string VendedorCodigo { get; set; } = "";
    public string VendedorNombre { get; set; } = "";
    public List<string> ClientesAsignados { get; set; } = new();
    public int NubeNivel { get; set; } = 1;
    public bool PuedeConfigWeb { get; set; }
    public bool PuedeEditarPrecio { get; set; }
    public bool PuedeLineaManual { get; set; }
    public bool PuedeEmitir { get; set; }
    public int UsuarioCodigo { get; set; }
    public bool PuedeServicioTecnico { get; set; }
    public bool PuedeLogistica { get; set; }
}

public class PermisosWeb
{
    public bool PermiteClientes { get; set; }
    public bool LoginHabilitado { get; set; }
    public bool PermiteVendedores { get; set; }
}

/// <summary>Login, permisos web y tokens de reseteo de contraseña.</summary>
public class DatabaseService
{
    private readonly string _connectionString;

    public DatabaseService(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("TelsalixDb")!;
    }

    public LoginResultado? GetClientByLogin(string login, string password) => throw new NotImplementedException();
    public PermisosWeb ObtenerPermisosWeb() => throw new NotImplementedException();
    public bool ExisteClientePorEmail(string email) => throw new NotImplementedException();
    public void GuardarTokenReset(string email, string token, DateTime vence) => throw new NotImplementedException();
    public (bool Valido, string Email) ValidarTokenReset(string token) => throw new NotImplementedException();
    public void ActualizarPasswordCliente(string email, string password) => throw new NotImplementedException();
    public void MarcarTokenUsado(string token) => throw new NotImplementedException();
    public bool TieneOpcion22(int idUsuario) => throw new NotImplementedException();
    public bool SesionTieneOpcion(string tipo, string codigo, string columna) => throw new NotImplementedException();
}
