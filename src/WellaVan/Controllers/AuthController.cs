/*
 * Exposes the public authentication endpoints: login, logout, password-reset request and password
 * reset. Login checks credentials through DatabaseService and applies the site-wide permission
 * switches for the session type. It then asks SesionesService for a bearer token and returns it
 * with the account's profile and flags. Logout revokes whichever token the Authorization header
 * carries. Reset takes two calls: SolicitarReset stores a one-hour token and mails a link built
 * from Web:FrontendUrl, and ResetPassword later trades that token for a new password.
 */
using Microsoft.AspNetCore.Mvc;
using WellaVan.Services;

namespace WellaVan.Controllers
{
    /// <summary>
    /// Because of [Publico], the global SesionFilter lets every action here through without a
    /// session, only logging write requests with an empty type and code.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Publico]
    public class AuthController : ControllerBase
    {
        private readonly DatabaseService _db;
        /// <summary>
        /// Used for the TelsalixDb connection string at login and for Web:FrontendUrl when building
        /// the reset link, and passed on to the mail sender.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
        private readonly SesionesService _sesiones;

        public AuthController(DatabaseService db, Microsoft.Extensions.Configuration.IConfiguration config, SesionesService sesiones)
        {
            _db = db;
            _config = config;
            _sesiones = sesiones;
        }

        [HttpPost("login")]
        public IActionResult Login([FromBody] LoginRequest req)
        {
            // Blank or whitespace credentials get a 400 before the database is touched, whereas a
            // wrong login or password comes back as 200 with ok false.
            if (req == null || string.IsNullOrWhiteSpace(req.login) || string.IsNullOrWhiteSpace(req.password))
                return BadRequest(new { ok = false, error = "Faltan datos" });

            var result = _db.GetClientByLogin(req.login, req.password);
            if (result == null)
                return Ok(new { ok = false });
            // Valid credentials are still refused when the account's web access is off, and this
            // check runs before the site-wide switches, so its message is the one shown.
            if (result.SinPermisoWeb)
                return Ok(new { ok = false, error = "Tu usuario no tiene habilitado el ingreso a Telsalix Web. Pedíselo al supervisor." });

            var permisos = _db.ObtenerPermisosWeb();
            // The type is normalized so " Cliente " matches "cliente"; a null type becomes empty
            // and, like any type other than cliente or vendedor, skips the permission checks
            // below.
            var tipoSesion = (result.Tipo ?? "").Trim().ToLower();
            if (tipoSesion == "cliente")
            {
                if (!permisos.PermiteClientes)
                    return Ok(new { ok = false, error = "El sitio está en modo catálogo: no hay ingreso de clientes." });
                if (!permisos.LoginHabilitado)
                    return Ok(new { ok = false, error = "El ingreso de clientes está desactivado en este sitio." });
            }
            else if (tipoSesion == "vendedor" && !permisos.PermiteVendedores)
            {
                return Ok(new { ok = false, error = "El acceso de vendedores no está incluido en la modalidad contratada." });
            }

            string token;
            // SQL error 208 (invalid object name) from Crear is turned into a readable message,
            // while any other exception propagates.
            try
            {
                // Clients are keyed by their client code, and every other type, including usuario,
                // by VendedorCodigo.
                var codigoSesion = tipoSesion == "cliente" ? result.CodigoCliente : result.VendedorCodigo;
                token = _sesiones.Crear(tipoSesion, codigoSesion, result.IdCliente);
            }
            catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number == 208)
            {
                return Ok(new { ok = false, error = "Falta actualizar Telsalix en el servidor (tabla sesiones_web)." });
            }

            // Only usuario logins are passed to ServiciosLogin, and only after the session row has
            // been written.
            if (tipoSesion == "usuario")
                ServiciosLogin.Registrar(HttpContext, _config.GetConnectionString("TelsalixDb") ?? "", result.VendedorNombre ?? "");

            // Besides the token, the reply carries the raw Tipo rather than the normalized one,
            // along with the account data and every permission flag from the login result.
            return Ok(new {
                ok = true,
                token,
                tipo = result.Tipo,
                empresa = result.Empresa,
                idCliente = result.IdCliente,
                codigoCliente = result.CodigoCliente,
                razonSocial = result.RazonSocial,
                saldo = result.Saldo,
                listaPrecios = result.ListaPrecios,
                listaNombre = result.ListaNombre,
                vendedorCodigo = result.VendedorCodigo,
                vendedorNombre = result.VendedorNombre,
                clientesAsignados = result.ClientesAsignados,
                nubeNivel = result.NubeNivel,
                    puedeConfigWeb = result.PuedeConfigWeb,
                puedeEditarPrecio = result.PuedeEditarPrecio,
                puedeLineaManual = result.PuedeLineaManual,
                puedeEmitir = result.PuedeEmitir,
                usuarioCodigo = result.UsuarioCodigo,
                puedeServicioTecnico = result.PuedeServicioTecnico,
                puedeLogistica = result.PuedeLogistica
            });
        }

        [HttpPost("logout")]
        public IActionResult Logout()
        {
            // A failure while revoking, or a missing header, is swallowed, so logout always
            // answers ok true.
            try { _sesiones.Revocar(SesionesService.TokenDelPedido(Request)); } catch { }
            return Ok(new { ok = true });
        }

        [HttpPost("solicitar-reset")]
        public IActionResult SolicitarReset([FromBody] SolicitarResetRequest req)
        {
            if (req == null || string.IsNullOrWhiteSpace(req.email))
                return BadRequest(new { ok = false, error = "Falta el email" });

            // Respuesta genérica para no revelar si el email existe o no
            if (_db.ExisteClientePorEmail(req.email))
            {
                // Format "N" gives 32 hex digits with no hyphens, and the expiry is one hour ahead
                // on the web server's local clock.
                var token = Guid.NewGuid().ToString("N");
                var vence = DateTime.Now.AddHours(1);
                _db.GuardarTokenReset(req.email, token, vence);

                // A missing empresa falls back to "Telsalix" in both the subject and the body.
                var empresa = string.IsNullOrWhiteSpace(req.empresa) ? "Telsalix" : req.empresa;
                // El link va a la tienda de la configuración (Web:FrontendUrl), no a la dirección que llega en el pedido.
                var frontendUrlBase = (_config["Web:FrontendUrl"] ?? "").TrimEnd('/');
                var link = frontendUrlBase + "/?token=" + token;
                // Mail errors are swallowed so the reply stays identical whether or not the
                // address exists.
                try { EnviarMailReset(req.email, empresa, link); } catch { }
            }

            return Ok(new { ok = true });
        }

        [HttpPost("reset-password")]
        public IActionResult ResetPassword([FromBody] ResetPasswordRequest req)
        {
            if (req == null || string.IsNullOrWhiteSpace(req.token) || string.IsNullOrWhiteSpace(req.password))
                return BadRequest(new { ok = false, error = "Faltan datos" });

            // Any token that ValidarTokenReset does not mark as valid gets the same
            // expired-or-used message.
            var info = _db.ValidarTokenReset(req.token);
            if (!info.Valido)
                return BadRequest(new { ok = false, error = "El link venció o ya fue usado. Solicitá uno nuevo." });

            // The token is marked used only after the password update returns, so if the update
            // throws, the token is left unmarked.
            _db.ActualizarPasswordCliente(info.Email, req.password);
            _db.MarcarTokenUsado(req.token);

            return Ok(new { ok = true });
        }

        /// <summary>
        /// Builds a plain-text message with only the recipient, subject and body set, then hands it
        /// to CorreoSmtp.Enviar along with the configuration and the company name.
        /// </summary>
        private void EnviarMailReset(string destinatario, string empresa, string link)
        {
            var msg = new System.Net.Mail.MailMessage();
            msg.To.Add(destinatario);
            msg.Subject = "Recuperar contraseña - " + empresa;
            msg.Body = $"Recibiste este mail porque solicitaste recuperar tu contraseña en {empresa}.\n\n" +
                       $"Entrá al siguiente link para elegir una contraseña nueva (válido por 1 hora):\n{link}\n\n" +
                       "Si no fuiste vos, podés ignorar este mensaje.";
            Services.CorreoSmtp.Enviar(_config, msg, empresa, true);
        }

        private static string Decodificar(string texto)
        {
            if (string.IsNullOrEmpty(texto))
                return "";

            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < texto.Length; i += 5)
            {
                int len = Math.Min(5, texto.Length - i);
                string grupo = texto.Substring(i, len);

                if (long.TryParse(grupo, out long num))
                {
                    long charCode = (num - 8528) / 32;
                    sb.Append((char)charCode);
                }
            }

            return sb.ToString();
        }

        public class LoginRequest
        {
            public string login { get; set; }
            public string password { get; set; }
        }

        public class SolicitarResetRequest
        {
            public string email { get; set; }
            public string empresa { get; set; }
            public string frontendUrl { get; set; }
        }

        /// <summary>
        /// token is the value from the mailed link, and password is the new one to store.
        /// </summary>
        public class ResetPasswordRequest
        {
            public string token { get; set; }
            public string password { get; set; }
        }
    }
}
