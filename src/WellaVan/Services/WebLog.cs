using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace WellaVan.Services
{
    /// <summary>
    /// Registro de cada acción en el portal (tabla web_log). No puede frenar nunca un pedido: si la tabla
    /// todavía no existe o hay cualquier error de base, se traga. La IP que se guarda es la del cliente
    /// (X-Forwarded-For si la API está detrás de IIS) para poder distinguir desde dónde se actuó.
    /// </summary>
    public static class WebLog
    {
        public static void Registrar(Microsoft.AspNetCore.Http.HttpContext ctx, SesionWeb? sesion, string connectionString)
        {
            try
            {
                // The method is upper-cased first, so a lowercase "get" is skipped too.
                var metodo = ctx.Request.Method.ToUpperInvariant();
                if (metodo is "GET" or "HEAD" or "OPTIONS") return;   // solo las acciones que escriben, no cada lectura suelta
                var ip = IpDelCliente(ctx);
                // Locality is judged on the client IP, after the forwarded-header lookup.
                var red = EsLocal(ip, ctx.Request.Host.Host) ? "LOCAL" : "AFUERA";
                var ruta = ctx.Request.Path.Value + ctx.Request.QueryString.Value;
                var navegador = ctx.Request.Headers.UserAgent.ToString();

                using var conn = new SqlConnection(connectionString);
                conn.Open();
                using var cmd = new SqlCommand(@"
                    INSERT INTO web_log (fecha, tipo, codigo, ip, red, metodo, ruta, navegador)
                    VALUES (GETDATE(), @tipo, @codigo, @ip, @red, @metodo, @ruta, @navegador)", conn);
                cmd.Parameters.AddWithValue("@tipo", sesion?.Tipo ?? "");
                cmd.Parameters.AddWithValue("@codigo", sesion?.Codigo ?? "");
                // 45 characters fits the longest textual IPv6 address. The other fields are cut at
                // fixed lengths before the insert.
                cmd.Parameters.AddWithValue("@ip", Corta(ip?.ToString() ?? "", 45));
                cmd.Parameters.AddWithValue("@red", red);
                cmd.Parameters.AddWithValue("@metodo", Corta(metodo, 10));
                cmd.Parameters.AddWithValue("@ruta", Corta(ruta, 300));
                cmd.Parameters.AddWithValue("@navegador", Corta(navegador, 200));
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        public static IPAddress? IpDelCliente(Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            var ip = ctx.Connection.RemoteIpAddress;
            // IPv4 clients on a dual-stack socket arrive as ::ffff:a.b.c.d. Mapping them back lets
            // the loopback and private-range checks work on the IPv4 form.
            if (ip != null && ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            // Si llego por el proxy local (IIS en loopback), la IP real viene en X-Forwarded-For; el último
            // de la lista lo puso nuestro propio IIS, así que no se puede inventar por fuera.
            if (ip != null && IPAddress.IsLoopback(ip))
            {
                var xff = ctx.Request.Headers["X-Forwarded-For"].ToString();
                if (!string.IsNullOrWhiteSpace(xff))
                {
                    // Only the last entry is used, and earlier entries are ignored. If the last
                    // entry doesn't parse, the loopback address is returned.
                    var cliente = xff.Split(',').Last().Trim();
                    if (IPAddress.TryParse(cliente, out var parseada))
                        return parseada.IsIPv4MappedToIPv6 ? parseada.MapToIPv4() : parseada;
                }
            }
            return ip;
        }

        /// <summary>
        /// Per-host cache of this server's own addresses, refreshed after 10 minutes.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime resuelto, IPAddress[] ips)> _dns = new();

        /// <summary>
        /// "Local" = la red interna: LAN, VPN, loopback o cualquier IP de este mismo servidor. El resto es
        /// tráfico que entró por Internet. Los IP del servidor se resuelven acá porque cuando entrás por la
        /// IP pública, esa es la interfaz por dentro del servidor, no una red privada.
        /// </summary>
        public static bool EsLocal(IPAddress? ip, string host)
        {
            if (ip == null) return false;
            if (IPAddress.IsLoopback(ip)) return true;
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                var b = ip.GetAddressBytes();
                // Covers 10/8, 172.16/12, 192.168/16 and the 169.254/16 link-local range.
                if (b[0] == 10) return true;
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
                if (b[0] == 192 && b[1] == 168) return true;
                if (b[0] == 169 && b[1] == 254) return true;
            }
            else if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal) return true;
                var b = ip.GetAddressBytes();
                if ((b[0] & 0xFE) == 0xFC) return true;   // fc00::/7
            }
            return IpsDelServidor(host).Any(s => s.Equals(ip));
        }

        private static IPAddress[] IpsDelServidor(string host)
        {
            // IP literals and localhost are not resolved, because loopback was already handled in
            // EsLocal.
            if (string.IsNullOrWhiteSpace(host) || host == "localhost" || IPAddress.TryParse(host, out _)) return Array.Empty<IPAddress>();
            if (_dns.TryGetValue(host, out var cache) && cache.resuelto > DateTime.Now.AddMinutes(-10)) return cache.ips;
            IPAddress[] ips;
            // A failed lookup is cached as empty too, so it is not retried for 10 minutes.
            try { ips = Dns.GetHostAddresses(host); } catch { ips = Array.Empty<IPAddress>(); }
            // Concurrent requests may resolve the same host twice, and the last write wins.
            _dns[host] = (DateTime.Now, ips);
            return ips;
        }

        private static string Corta(string s, int largo) => s.Length > largo ? s[..largo] : s;
    }
}
