using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Data.SqlClient;

namespace WellaVan.Services
{
    /// <summary>Excepción explícita: el endpoint NO pide sesión (login, reset).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class PublicoAttribute : Attribute { }

    /// <summary>Solo pasa si la sesión es de esos tipos ("usuario", "cliente", "vendedor"). Si no, 403.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class SoloTiposAttribute : Attribute
    {
        public string[] Tipos { get; }
        public SoloTiposAttribute(params string[] tipos) => Tipos = tipos;
    }

    /// <summary>Solo pasa si la sesión es el administrador web autorizado (usuario con Opcion22).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class SoloAdminWebAttribute : Attribute { }

    /// <summary>Solo pasa si la sesión tiene activada una opción puntual (ej. permiso_filial).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class SoloOpcionAttribute : Attribute
    {
        public string Columna { get; }
        public string Mensaje { get; }
        public SoloOpcionAttribute(string columna, string mensaje = "No tenés permiso para esto.") { Columna = columna; Mensaje = mensaje; }
    }

    /// <summary>
    /// Filtro global: todo endpoint exige una sesión válida, salvo los marcados con [Publico].
    /// Deja la sesión en HttpContext.Items["sesion"] para que los controllers usen los datos del
    /// requerente (filtrar por su cliente/vendedor, bloquear lo que no le toca...), en vez de
    /// confiar en lo que manda la URL o el body.
    /// </summary>
    public class SesionFilter : IAuthorizationFilter
    {
        private readonly SesionesService _sesiones;
        private readonly DatabaseService _db;

        public SesionFilter(SesionesService sesiones, DatabaseService db)
        {
            _sesiones = sesiones;
            _db = db;
        }

        /// <summary>
        /// Any context.Result set below stops the action. The session reaches HttpContext.Items
        /// only after it has validated.
        /// </summary>
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var metadata = context.ActionDescriptor.EndpointMetadata;
            // [Publico] on either the controller or the action is enough. Such requests are logged
            // with no session.
            if (metadata.OfType<PublicoAttribute>().Any())
            {
                WebLog.Registrar(context.HttpContext, null, _sesiones.ConnectionString);
                return;
            }

            SesionWeb? sesion;
            try
            {
                sesion = _sesiones.Validar(SesionesService.TokenDelPedido(context.HttpContext.Request));
            }
            catch (SqlException ex) when (ex.Number == 208)   // la tabla sesiones_web todavía no existe en esta base
            {
                // It answers 401 with logueado=false, the same shape as an invalid or expired
                // session.
                context.Result = NoLogueado("Falta actualizar Telsalix en el servidor (tabla sesiones_web).");
                return;
            }

            if (sesion == null)
            {
                context.Result = NoLogueado("Tu sesión venció o no es válida. Volvé a ingresar.");
                return;
            }

            context.HttpContext.Items["sesion"] = sesion;
            WebLog.Registrar(context.HttpContext, sesion, _sesiones.ConnectionString);

            // Every SoloTipos attribute must pass, so stacking two of them demands a type present
            // in both lists. The comparison is exact and case-sensitive.
            foreach (var requisito in metadata.OfType<SoloTiposAttribute>())
            {
                if (!Array.Exists(requisito.Tipos, t => t == sesion.Tipo))
                {
                    context.Result = SinPermiso("No tenés permiso para esto.");
                    return;
                }
            }

            if (metadata.OfType<SoloAdminWebAttribute>().Any())
            {
                // Only "usuario" sessions whose code parses as an integer reach the Opcion22
                // lookup. Any other type is refused without a query.
                var esAdmin = sesion.Tipo == "usuario" && int.TryParse(sesion.Codigo, out var idSesion) && _db.TieneOpcion22(idSesion);
                if (!esAdmin)
                {
                    context.Result = SinPermiso("No tenés permiso para editar la configuración web.");
                    return;
                }
            }

            // Every SoloOpcion attribute must pass, and the first one that fails answers with its
            // own message.
            foreach (var requisitoOpc in metadata.OfType<SoloOpcionAttribute>())
            {
                if (!_db.SesionTieneOpcion(sesion.Tipo, sesion.Codigo, requisitoOpc.Columna))
                {
                    context.Result = SinPermiso(requisitoOpc.Mensaje);
                    return;
                }
            }
        }

        /// <summary>
        /// 401 marks a missing or dead session and carries logueado=false. 403 means a valid
        /// session without the right.
        /// </summary>
        private static IActionResult NoLogueado(string error) => new ObjectResult(new { ok = false, logueado = false, error }) { StatusCode = 401 };
        private static IActionResult SinPermiso(string error) => new ObjectResult(new { ok = false, error }) { StatusCode = 403 };
    }

    public static class SesionHttpContextExtensions
    {
        /// <summary>La sesión del requerente, o null si el endpoint es público.</summary>
        public static SesionWeb? Sesion(this Microsoft.AspNetCore.Http.HttpContext ctx)
            => ctx.Items.TryGetValue("sesion", out var s) ? s as SesionWeb : null;
    }
}
