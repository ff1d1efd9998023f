using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace WellaVan.Services;

/// <summary>
/// Registra los ingresos de la web en la base de logins central (smservicios.dbo.phenlogins),
/// con el mismo formato que el programa de escritorio.
/// </summary>
public static class ServiciosLogin
{
    private const string ConexionServicios = "Server=servicios.example,1433;Database=smservicios;User ID=<usuario>;Password=<clave>;Encrypt=True;TrustServerCertificate=False;Connect Timeout=8";

    public static void Registrar(HttpContext ctx, string connectionStringCliente, string nombreUsuario)
    {
        // ¿Local o fuera? Interna = conexión directa, externa = entró por el proxy.
        try
        {
            var ip = WebLog.IpDelCliente(ctx);
            var red = WebLog.EsLocal(ip, ctx.Request.Host.Host) ? "LOCAL" : "AFUERA";
            string baseCliente;
            // A connection string that does not parse yields an empty database name instead of
            // failing the login.
            try { baseCliente = new SqlConnectionStringBuilder(connectionStringCliente).InitialCatalog ?? ""; }
            catch { baseCliente = ""; }
            // Si se entró por un nombre de host (no IP ni localhost), la licencia lleva
            // ese host para identificar el origen; si no, la base del cliente.
            var host = ctx.Request.Host.Host ?? "";
            bool huboCloudFlare;
            {
                // Only a real host name counts here. An IP literal or localhost falls back to the
                // client database name for the license.
                huboCloudFlare = host != "" && host != "localhost" && !System.Net.IPAddress.TryParse(host, out _);
                // These values are captured before the background task, so the recorded time and
                // IP belong to the request. HttpContext must not be read inside the task, because
                // the request may already have finished.
                var ahora = DateTime.Now;
                var equipo = "WEB " + ip;
                var licencia = "WEB " + (huboCloudFlare ? host : baseCliente);
                // best effort: en segundo plano, no bloquea el login.
                _ = Task.Run(() =>
                {
                    try
                    {
                        // Nombre real del negocio (config.empresa del cliente).
                        var empresa = "";
                        try
                        {
                            using var dbc = new SqlConnection(connectionStringCliente);
                            dbc.Open();
                            using var ec = new SqlCommand("SELECT TOP 1 RTRIM(ISNULL(empresa, '')) FROM config", dbc);
                            empresa = ec.ExecuteScalar()?.ToString() ?? "";
                        }
                        catch { /* sin nombre de empresa: se queda vacío */ }

                        // cliente = el del último ingreso con la misma licencia o, si no hay,
                        // el del último ingreso de la misma base y empresa.
                        using var cn = new SqlConnection(ConexionServicios);
                        cn.Open();
                        // cliente is inherited from the latest row with the same license,
                        // otherwise from the latest row with the same base and empresa. It is NULL
                        // when neither exists.
                        using var cmd = new SqlCommand(@"
                            INSERT INTO phenlogins (cliente, empresa, sucursal, equipo, tipo, version, licencia, resolucion, fecha, hora, base)
                            VALUES (
                                ISNULL((SELECT TOP 1 cliente FROM phenlogins
                                        WHERE RTRIM(LTRIM(licencia)) = @licencia AND cliente IS NOT NULL ORDER BY id DESC),
                                       (SELECT TOP 1 cliente FROM phenlogins
                                        WHERE RTRIM(LTRIM(base)) = @base AND RTRIM(LTRIM(empresa)) = @empresa AND cliente IS NOT NULL
                                        ORDER BY id DESC)),
                                @empresa, @sucursal, @equipo, 3, 'Telsalix Web', @licencia, @resolucion, @fecha, @hora, @base)", cn);
                        // Values are cut to 40, 30 and 50 characters to fit the target columns.
                        cmd.Parameters.AddWithValue("@empresa", Corta(empresa.Trim(), 40));
                        cmd.Parameters.AddWithValue("@sucursal", "WEB " + red);
                        cmd.Parameters.AddWithValue("@equipo", Corta(equipo, 40));
                        cmd.Parameters.AddWithValue("@licencia", Corta(licencia, 30));
                        cmd.Parameters.AddWithValue("@resolucion", Corta(nombreUsuario.Trim(), 30));
                        cmd.Parameters.AddWithValue("@fecha", ahora.Date);
                        // The hour is stored as HH:mm text in local server time, separately from
                        // the date.
                        cmd.Parameters.AddWithValue("@hora", ahora.ToString("HH:mm"));
                        cmd.Parameters.AddWithValue("@base", Corta(baseCliente, 50));
                        cmd.ExecuteNonQuery();
                    }
                    catch { /* best effort */ }
                });
            }
        }
        catch { /* best effort: un fallo acá no debe impedir el login */ }
    }

    /// <summary>
    /// s must not be null. Strings within the limit are returned unchanged.
    /// </summary>
    private static string Corta(string s, int largo) => s.Length <= largo ? s : s.Substring(0, largo);
}
