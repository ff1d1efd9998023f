/*
 * Obtains and caches AFIP WSAA access tickets for each service name. ObtenerTicketAcceso first
 * reads the afip_tickets row through Guardado. Only when that row is missing or close to expiry
 * does it build a login request, sign it as CMS with the configured PKCS#12 certificate, send it
 * through Soap and store the result. ConsultarEstado reads the same row without renewing anything.
 * Soap is public and static, and AfipWsfeService uses it for its own calls.
 */
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace WellaVan.Services;

/// <summary>
/// Tickets de acceso del WSAA de la AFIP, uno por servicio. Se guardan en afip_tickets hasta que vencen, también
/// entre reinicios: la AFIP no da otro mientras haya uno vigente.
/// </summary>
public class AfipWsaaService
{
    private readonly IConfiguration _config;
    private readonly string _connectionString;
    /// <summary>
    /// Shared by every instance and by AfipWsfeService through Soap. The 30-second timeout bounds
    /// each SOAP exchange, and Send blocks the calling thread until the exchange completes or times
    /// out.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Static, so the lock in ObtenerTicketAcceso serializes renewals across all instances in this
    /// process, not only within one object.
    /// </summary>
    private static readonly object Candado = new();

    public AfipWsaaService(IConfiguration configuration)
    {
        _config = configuration;
        _connectionString = configuration.GetConnectionString("TelsalixDb")!;
    }

    /// <summary>
    /// Hasta holds local time. The AFIP expiration is converted with LocalDateTime, and every check
    /// compares it against DateTime.Now.
    /// </summary>
    public class TicketAcceso
    {
        public string Token { get; set; } = "";
        public string Sign { get; set; } = "";
        public DateTime Hasta { get; set; }
    }

    /// <summary>El ticket vigente del servicio, o uno nuevo pedido con loginCms.</summary>
    public TicketAcceso ObtenerTicketAcceso(string servicio)
    {
        // The lock is held across the read, the remote login and the write. This stops two callers
        // from both finding no valid ticket and both asking WSAA for one, which the class summary
        // says AFIP refuses while a ticket is still valid.
        lock (Candado)
        {
            var ta = Guardado(servicio);
            // A stored ticket is reused only when more than five minutes remain. One with six
            // minutes left is returned as is; one with four minutes left is renewed, so it cannot
            // lapse during the calls that follow.
            if (ta != null && ta.Hasta > DateTime.Now.AddMinutes(5)) return ta;

            var ahora = DateTimeOffset.Now;
            // The request window runs from ten minutes before now to ten minutes after, both
            // stamped with the local offset. Now therefore stays inside the window even if this
            // host's clock and the server's differ by less than ten minutes. uniqueId is the
            // current Unix time in seconds.
            var tra = new XElement("loginTicketRequest", new XAttribute("version", "1.0"),
                new XElement("header",
                    new XElement("uniqueId", ahora.ToUnixTimeSeconds()),
                    new XElement("generationTime", ahora.AddMinutes(-10).ToString("yyyy-MM-ddTHH:mm:sszzz")),
                    new XElement("expirationTime", ahora.AddMinutes(10).ToString("yyyy-MM-ddTHH:mm:sszzz"))),
                new XElement("service", servicio));
            // The certificate file is resolved relative to the application directory and loaded on
            // every renewal, with the password from Afip:Clave. Reused tickets skip this step.
            var cert = X509CertificateLoader.LoadPkcs12FromFile(
                Path.Combine(AppContext.BaseDirectory, _config["Afip:Certificado"] ?? ""), _config["Afip:Clave"]);
            // The login request XML is UTF-8 encoded and signed. Encode returns the CMS message
            // with the content embedded, and it is sent base64-encoded as in0.
            var cms = new SignedCms(new ContentInfo(System.Text.Encoding.UTF8.GetBytes(tra.ToString())));
            cms.ComputeSignature(new CmsSigner(cert));

            XNamespace wsaa = "http://wsaa.view.sua.dvadac.desein.afip.gov";
            // An empty action produces a SOAPAction header made of two quote characters.
            var respuesta = Soap(_config["Afip:WsaaUrl"]!, "", new XElement(wsaa + "loginCms", new XElement(wsaa + "in0", Convert.ToBase64String(cms.Encode()))));
            // When the response has no loginCmsReturn, the exception carries the SOAP faultstring
            // text, or only the WSAA prefix if there is no faultstring.
            var retorno = respuesta.Descendants().FirstOrDefault(e => e.Name.LocalName == "loginCmsReturn")
                ?? throw new Exception("WSAA: " + respuesta.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value);
            // The return value is itself an XML document in text form. It is parsed a second time
            // to reach token, sign and expirationTime.
            var ticket = XElement.Parse(retorno.Value);
            ta = new TicketAcceso
            {
                Token = ticket.Descendants("token").First().Value,
                Sign = ticket.Descendants("sign").First().Value,
                Hasta = DateTimeOffset.Parse(ticket.Descendants("expirationTime").First().Value).LocalDateTime
            };
            // One row per service: an existing row is overwritten, otherwise a new one is
            // inserted. The write happens before returning, so a restart finds the ticket.
            using var cn = new SqlConnection(_connectionString);
            cn.Open();
            using var cmd = new SqlCommand(@"
                IF EXISTS (SELECT 1 FROM afip_tickets WHERE servicio = @servicio)
                    UPDATE afip_tickets SET token = @token, sign = @sign, hasta = @hasta WHERE servicio = @servicio
                ELSE
                    INSERT INTO afip_tickets (servicio, token, sign, hasta) VALUES (@servicio, @token, @sign, @hasta)", cn);
            cmd.Parameters.AddWithValue("@servicio", servicio);
            cmd.Parameters.AddWithValue("@token", ta.Token);
            cmd.Parameters.AddWithValue("@sign", ta.Sign);
            cmd.Parameters.AddWithValue("@hasta", ta.Hasta);
            cmd.ExecuteNonQuery();
            return ta;
        }
    }

    /// <summary>
    /// Returns the stored ticket for the service whatever its expiry, or null when no row exists.
    /// Callers decide whether it is still usable.
    /// </summary>
    private TicketAcceso? Guardado(string servicio)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        using var cmd = new SqlCommand("SELECT token, sign, hasta FROM afip_tickets WHERE servicio = @servicio", cn);
        cmd.Parameters.AddWithValue("@servicio", servicio);
        using var r = cmd.ExecuteReader();
        return r.Read() ? new TicketAcceso { Token = r.GetString(0), Sign = r.GetString(1), Hasta = r.GetDateTime(2) } : null;
    }

    /// <summary>Lo que lista afip-estado: si hay un ticket vigente para el servicio y hasta cuándo.</summary>
    public object ConsultarEstado(string servicio)
    {
        var ta = Guardado(servicio);
        // Unlike ObtenerTicketAcceso, this check has no five-minute margin. A ticket with three
        // minutes left reports vigente, even though the next request would renew it.
        var vigente = ta != null && ta.Hasta > DateTime.Now;
        return new { servicio, vigente, hasta = vigente ? ta!.Hasta : (DateTime?)null };
    }

    /// <summary>Un pedido SOAP 1.1; devuelve el sobre de la respuesta (también el de un fault).</summary>
    public static XDocument Soap(string url, string accion, XElement cuerpo)
    {
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        var sobre = new XElement(soap + "Envelope", new XElement(soap + "Body", cuerpo));
        // The envelope is serialized without indentation and posted as UTF-8 text/xml.
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(sobre.ToString(SaveOptions.DisableFormatting), System.Text.Encoding.UTF8, "text/xml")
        };
        // TryAddWithoutValidation lets the quoted action value through unchanged.
        req.Headers.TryAddWithoutValidation("SOAPAction", "\"" + accion + "\"");
        // The status code is not checked, so a fault response is parsed and returned like any
        // other. Callers then look for their own result or error elements.
        using var resp = Http.Send(req);
        // Parse throws if the body is not XML, for example an HTML error page.
        return XDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }
}
