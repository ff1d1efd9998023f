/*
 * Authenticates web logins against three tables in a fixed order and reports which web features
 * the contracted mode and the session's options allow. GetClientByLogin tries usuarios, then
 * vendedores, then clientes, and stops at the first table whose row matches the login, so a wrong
 * password there ends the search. The reset methods share the reset_tokens table: a saved token
 * stays valid until it expires or MarcarTokenUsado sets usado to 1. Each method opens and closes
 * its own connection.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace WellaVan.Services;

/// <summary>
/// Tipo is "usuario", "vendedor" or "cliente", and only that kind's fields are filled; the rest
/// keep their defaults, e.g. IdCliente stays 0 for a vendedor.
/// </summary>
public class LoginResultado
{
    public string Tipo { get; set; } = "";
    /// <summary>
    /// Set only for usuarios, as the negation of permiso_web, so a null permiso_web (read as 0)
    /// makes it true.
    /// </summary>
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
    /// <summary>
    /// Filled only for vendedores, with the trimmed codes of their clients in codigo order.
    /// </summary>
    public List<string> ClientesAsignados { get; set; } = new();
    /// <summary>
    /// Stays 1 for usuarios and vendedores; for clients it is nivel, with null read as 1.
    /// </summary>
    public int NubeNivel { get; set; } = 1;
    public bool PuedeConfigWeb { get; set; }
    public bool PuedeEditarPrecio { get; set; }
    public bool PuedeLineaManual { get; set; }
    public bool PuedeEmitir { get; set; }
    public int UsuarioCodigo { get; set; }
    public bool PuedeServicioTecnico { get; set; }
    public bool PuedeLogistica { get; set; }
}

/// <summary>
/// Each flag is true only when its config_web column reads exactly 1.
/// </summary>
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

    /// <summary>
    /// Busca el login entre los usuarios (por nombre), los vendedores (por código) y los clientes (por código
    /// o email), en ese orden, y compara la contraseña web tal como está guardada. Null si nada coincide.
    /// </summary>
    public LoginResultado? GetClientByLogin(string login, string password)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        // Read once and copied into whichever result is returned; an empty config table gives an
        // empty string.
        var empresa = "";
        using (var cmd = new SqlCommand("SELECT TOP 1 RTRIM(ISNULL(empresa, '')) FROM config", cn))
            empresa = cmd.ExecuteScalar()?.ToString() ?? "";

        using (var cmd = new SqlCommand(@"
            SELECT codigo, nombre, password_web, ISNULL(permiso_web, 0) AS permiso_web, ISNULL(opcion22, 0) AS opcion22,
                   ISNULL(edita_precio, 0) AS edita_precio, ISNULL(linea_manual, 0) AS linea_manual, ISNULL(emite, 0) AS emite,
                   ISNULL(servicio_tecnico, 0) AS servicio_tecnico, ISNULL(logistica, 0) AS logistica
            FROM usuarios WHERE nombre = @login", cn))
        {
            cmd.Parameters.AddWithValue("@login", login);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                // A matching name with a different password rejects the login, and vendedores and
                // clientes are not tried. The comparison is ordinal and untrimmed, and a null
                // password_web reads as an empty string.
                if (r["password_web"]?.ToString() != password) return null;
                var codigo = Convert.ToInt32(r["codigo"]);
                return ConOpciones(new LoginResultado
                {
                    Tipo = "usuario", Empresa = empresa,
                    SinPermisoWeb = !Convert.ToBoolean(r["permiso_web"]),
                    VendedorCodigo = codigo.ToString(), VendedorNombre = r["nombre"].ToString()!.Trim(),
                    UsuarioCodigo = codigo, PuedeConfigWeb = Convert.ToBoolean(r["opcion22"])
                }, r);
            }
        }

        // Declared outside the reader's using block so the clients can be loaded after that reader
        // closes; without MARS, a connection allows one open reader at a time.
        LoginResultado? vendedor = null;
        using (var cmd = new SqlCommand(@"
            SELECT codigo, descrip, password_web, ISNULL(edita_precio, 0) AS edita_precio, ISNULL(linea_manual, 0) AS linea_manual,
                   ISNULL(emite, 0) AS emite, ISNULL(servicio_tecnico, 0) AS servicio_tecnico, ISNULL(logistica, 0) AS logistica
            FROM vendedores WHERE codigo = @login", cn))
        {
            cmd.Parameters.AddWithValue("@login", login);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                // As with usuarios, a vendedor code match with the wrong password ends the search.
                if (r["password_web"]?.ToString() != password) return null;
                vendedor = ConOpciones(new LoginResultado
                {
                    Tipo = "vendedor", Empresa = empresa,
                    VendedorCodigo = r["codigo"].ToString()!.Trim(), VendedorNombre = r["descrip"]?.ToString()?.Trim() ?? ""
                }, r);
            }
        }
        if (vendedor != null)
        {
            using var cmd = new SqlCommand("SELECT codigo FROM clientes WHERE vendedor = @v ORDER BY codigo", cn);
            cmd.Parameters.AddWithValue("@v", vendedor.VendedorCodigo);
            using var r = cmd.ExecuteReader();
            while (r.Read()) vendedor.ClientesAsignados.Add(r.GetString(0).Trim());
            return vendedor;
        }

        // TOP 1 with this ORDER BY prefers a code match over an email match: if the login is one
        // client's code and another's email, the code owner is checked. Among several clients
        // sharing an email, the one returned is not fixed.
        using (var cmd = new SqlCommand(@"
            SELECT TOP 1 c.id, c.codigo, c.descrip, c.password_web, ISNULL(s.saldo, 0) AS saldo, ISNULL(c.lista, 0) AS lista,
                   ISNULL(l.descrip, '') AS lista_nombre, ISNULL(c.vendedor, '') AS vendedor, ISNULL(v.descrip, '') AS vendedor_nombre,
                   ISNULL(c.nivel, 1) AS nivel
            FROM clientes c
            LEFT JOIN cliensaldos s ON s.codigo = c.codigo
            LEFT JOIN listas l ON l.codigo = c.lista
            LEFT JOIN vendedores v ON v.codigo = c.vendedor
            WHERE c.codigo = @login OR c.email = @login
            ORDER BY CASE WHEN c.codigo = @login THEN 0 ELSE 1 END", cn))
        {
            cmd.Parameters.AddWithValue("@login", login);
            using var r = cmd.ExecuteReader();
            // No row and a wrong password both give null, so the caller cannot tell which
            // happened.
            if (!r.Read() || r["password_web"]?.ToString() != password) return null;
            return new LoginResultado
            {
                Tipo = "cliente", Empresa = empresa,
                IdCliente = Convert.ToInt32(r["id"]), CodigoCliente = r["codigo"].ToString()!.Trim(),
                RazonSocial = r["descrip"]?.ToString()?.Trim() ?? "", Saldo = Convert.ToDecimal(r["saldo"]),
                ListaPrecios = Convert.ToInt32(r["lista"]), ListaNombre = r["lista_nombre"].ToString()!.Trim(),
                VendedorCodigo = r["vendedor"].ToString()!.Trim(), VendedorNombre = r["vendedor_nombre"].ToString()!.Trim(),
                NubeNivel = Convert.ToInt32(r["nivel"])
            };
        }
    }

    /// <summary>Las opciones que usuarios y vendedores tienen por igual.</summary>
    private static LoginResultado ConOpciones(LoginResultado l, SqlDataReader r)
    {
        // Both calling queries wrap these five columns in ISNULL(..., 0), so a null option reads
        // as false.
        l.PuedeEditarPrecio = Convert.ToBoolean(r["edita_precio"]);
        l.PuedeLineaManual = Convert.ToBoolean(r["linea_manual"]);
        l.PuedeEmitir = Convert.ToBoolean(r["emite"]);
        l.PuedeServicioTecnico = Convert.ToBoolean(r["servicio_tecnico"]);
        l.PuedeLogistica = Convert.ToBoolean(r["logistica"]);
        return l;
    }

    /// <summary>
    /// Lo que la modalidad contratada habilita (config_web, lo mantiene el programa de escritorio). Una columna
    /// que no se puede leer deja negado lo que habilitaría.
    /// </summary>
    public PermisosWeb ObtenerPermisosWeb()
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        // Each column gets its own query, so one unreadable column turns off only its own flag.
        bool Lee(string columna)
        {
            // A SqlException, such as from a missing column or table, gives false instead of
            // failing the call.
            try
            {
                // The column name is interpolated into the SQL; the calls below pass only fixed
                // literals.
                using var cmd = new SqlCommand($"SELECT TOP 1 ISNULL(CAST({columna} AS int), 0) FROM config_web", cn);
                var v = cmd.ExecuteScalar();
                // Only exactly 1 enables: 2, or an empty config_web table (null scalar), gives
                // false.
                return v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
            }
            catch (SqlException) { return false; }
        }
        return new PermisosWeb
        {
            PermiteClientes = Lee("permite_clientes"),
            LoginHabilitado = Lee("login_habilitado"),
            PermiteVendedores = Lee("permite_vendedores")
        };
    }

    public bool ExisteClientePorEmail(string email)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        // Any positive count means at least one client has that email.
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM clientes WHERE email = @email", cn);
        cmd.Parameters.AddWithValue("@email", email);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    public void GuardarTokenReset(string email, string token, DateTime vence)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        // Each call adds a new row, so earlier tokens for the same email stay valid until they
        // expire or are marked used.
        using var cmd = new SqlCommand("INSERT INTO reset_tokens (email, token, vence, usado) VALUES (@email, @token, @vence, 0)", cn);
        cmd.Parameters.AddWithValue("@email", email);
        cmd.Parameters.AddWithValue("@token", token);
        cmd.Parameters.AddWithValue("@vence", vence);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Válido: existe, no se usó y no venció.</summary>
    public (bool Valido, string Email) ValidarTokenReset(string token)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        using var cmd = new SqlCommand(
            "SELECT email FROM reset_tokens WHERE token = @token AND ISNULL(usado, 0) = 0 AND vence > GETDATE()", cn);
        cmd.Parameters.AddWithValue("@token", token);
        var email = cmd.ExecuteScalar();
        return email == null || email == DBNull.Value ? (false, "") : (true, email.ToString()!);
    }

    public void ActualizarPasswordCliente(string email, string password)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        // Updates every client sharing that email and stores the password exactly as given, in the
        // same form GetClientByLogin compares; an unknown email updates nothing and raises no
        // error.
        using var cmd = new SqlCommand("UPDATE clientes SET password_web = @password WHERE email = @email", cn);
        cmd.Parameters.AddWithValue("@password", password);
        cmd.Parameters.AddWithValue("@email", email);
        cmd.ExecuteNonQuery();
    }

    public void MarcarTokenUsado(string token)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        // Does not check validity; once it has run, ValidarTokenReset rejects the token.
        using var cmd = new SqlCommand("UPDATE reset_tokens SET usado = 1 WHERE token = @token", cn);
        cmd.Parameters.AddWithValue("@token", token);
        cmd.ExecuteNonQuery();
    }

    /// <summary>El usuario es administrador web (usuarios.opcion22).</summary>
    public bool TieneOpcion22(int idUsuario) => SesionTieneOpcion("usuario", idUsuario.ToString(), "opcion22");

    /// <summary>
    /// Esa columna de opción del usuario o vendedor de la sesión; un cliente no tiene opciones. El nombre de la
    /// columna se confirma contra las columnas de la tabla antes de ir al SQL.
    /// </summary>
    public bool SesionTieneOpcion(string tipo, string codigo, string columna)
    {
        // Any other tipo, such as "cliente", gives false without touching the database.
        var tabla = tipo == "usuario" ? "usuarios" : tipo == "vendedor" ? "vendedores" : null;
        // usuarios.codigo is numeric, so a non-numeric code for a usuario is rejected here rather
        // than making int.Parse throw below.
        if (tabla == null || (tipo == "usuario" && !int.TryParse(codigo, out _))) return false;
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        // COL_LENGTH returns NULL when the table has no such column, so any name that is not an
        // existing column returns false before it is placed into the SQL text.
        using (var chk = new SqlCommand("SELECT COL_LENGTH(@tabla, @columna)", cn))
        {
            chk.Parameters.AddWithValue("@tabla", tabla);
            chk.Parameters.AddWithValue("@columna", columna);
            var v = chk.ExecuteScalar();
            if (v == null || v == DBNull.Value) return false;
        }
        using var cmd = new SqlCommand($"SELECT ISNULL(CAST([{columna}] AS int), 0) FROM {tabla} WHERE codigo = @codigo", cn);
        cmd.Parameters.AddWithValue("@codigo", tipo == "usuario" ? int.Parse(codigo) : codigo);
        var r = cmd.ExecuteScalar();
        // No matching row gives null and therefore false; only the value 1 counts, so 2 does not.
        return r != null && r != DBNull.Value && Convert.ToInt32(r) == 1;
    }
}
