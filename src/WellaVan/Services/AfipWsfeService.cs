/*
 * Obtains a CAE from AFIP's WSFE for a fiscal sale stored in facturas. SolicitarCae reads the
 * header, its facturas_iva rates and its facturas_asociados, then gets a WSAA ticket for wsfe. It
 * asks for the last number authorized for that point of sale and type and requests authorization
 * for the next one. On approval it writes the CAE, due date and fiscal number back to the row.
 * Importe and Mensajes format amounts and collect AFIP messages for both SOAP calls.
 */
using System.Globalization;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace WellaVan.Services;

/// <summary>
/// CAE de la AFIP (WSFE) para los comprobantes fiscales. Singleton: lee el comprobante por su cuenta, no a
/// través de los servicios por pedido.
/// </summary>
public class AfipWsfeService
{
    private readonly IConfiguration _config;
    private readonly AfipWsaaService _wsaa;
    private readonly string _connectionString;
    /// <summary>
    /// Every WSFE element is qualified with this namespace. The SOAPAction sent is this namespace
    /// name followed by the method name.
    /// </summary>
    private static readonly XNamespace Fe = "http://ar.gov.afip.dif.FEV1/";
    /// <summary>
    /// Static lock shared by all instances. SolicitarCae holds it from reading the row until the
    /// CAE is saved.
    /// </summary>
    private static readonly object Candado = new();

    public AfipWsfeService(IConfiguration configuration, AfipWsaaService wsaa)
    {
        _config = configuration;
        _wsaa = wsaa;
        _connectionString = configuration.GetConnectionString("TelsalixDb")!;
    }

    /// <summary>
    /// Ok with Cae set means the comprobante is authorized, now or earlier. Otherwise Error holds
    /// the message and AvisosAfip the AFIP observations and errors as received.
    /// </summary>
    public class CaeResultado
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public string Cae { get; set; } = "";
        public DateTime? CaeVencimiento { get; set; }
        public string NumeroAsignado { get; set; } = "";
        public List<string> AvisosAfip { get; set; } = new();
    }

    /// <summary>
    /// Pide el CAE de un comprobante fiscal: último autorizado de su punto de venta y tipo, y FECAESolicitar con el
    /// siguiente. Aprobado, guarda CAE, vencimiento y número fiscal. Uno que ya tiene CAE lo devuelve sin pedir.
    /// </summary>
    public CaeResultado SolicitarCae(int nCom, long facId)
    {
        // Checked before taking the lock, so an nCom other than 1, 2 or 3 never reaches AFIP.
        if (ComprobantesService.EsNoFiscal(nCom)) return new CaeResultado { Error = "Este comprobante no lleva CAE." };
        // The number requested is the last authorized plus one, so two concurrent requests for the
        // same point of sale and type would compute the same number. The lock serializes them
        // within this process.
        lock (Candado)
        {
            using var cn = new SqlConnection(_connectionString);
            cn.Open();
            string letra, cliente, documento, cae, nfiscal, moneda;
            int pventa, concepto;
            decimal total, cambio;
            DateTime fecha;
            DateTime? vence;
            // The row must match both id and ncom. Nulls fall back to concepto 1, moneda PES and
            // cambio 1, and a missing client gives an empty documento.
            using (var cmd = new SqlCommand(@"
                SELECT f.letra, f.pventa, f.fecha, f.cliente, ISNULL(c.documento, ''), f.total, ISNULL(f.cae, ''), f.cae_vence,
                       ISNULL(f.nfiscal, ''), ISNULL(f.concepto, 1), ISNULL(f.moneda, 'PES'), ISNULL(f.cambio, 1)
                FROM facturas f LEFT JOIN clientes c ON c.codigo = f.cliente
                WHERE f.id = @id AND f.ncom = @ncom", cn))
            {
                cmd.Parameters.AddWithValue("@id", (int)facId);
                cmd.Parameters.AddWithValue("@ncom", nCom);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) return new CaeResultado { Error = "El comprobante no existe." };
                (letra, pventa, fecha, cliente, documento, total) = (r.GetString(0).Trim(), r.GetInt32(1), r.GetDateTime(2), r.GetString(3), r.GetString(4).Trim(), r.GetDecimal(5));
                (cae, vence, nfiscal, concepto, moneda, cambio) = (r.GetString(6).Trim(), r.IsDBNull(7) ? null : r.GetDateTime(7), r.GetString(8).Trim(), r.GetInt32(9), r.GetString(10).Trim(), r.GetDecimal(11));
            }
            // A comprobante that already has a CAE returns its stored data without contacting
            // AFIP, so repeated calls never authorize it twice.
            if (cae != "") return new CaeResultado { Ok = true, Cae = cae, CaeVencimiento = vence, NumeroAsignado = nfiscal };

            // One entry per rate stored with the invoice, in ascending rate order. It feeds both
            // the totals and the AlicIva list.
            var tasas = new List<(decimal tasa, decimal neto, decimal iva)>();
            using (var cmd = new SqlCommand("SELECT tasa, neto, iva FROM facturas_iva WHERE factura = @id ORDER BY tasa", cn))
            {
                cmd.Parameters.AddWithValue("@id", (int)facId);
                using var r = cmd.ExecuteReader();
                while (r.Read()) tasas.Add((r.GetDecimal(0), r.GetDecimal(1), r.GetDecimal(2)));
            }
            // Each associated document becomes a CbteAsoc element, with its columns trimmed and
            // sent as text.
            var asociados = new List<XElement>();
            using (var cmd = new SqlCommand("SELECT tipo, pdv, numero, cuit, fecha FROM facturas_asociados WHERE factura = @id", cn))
            {
                cmd.Parameters.AddWithValue("@id", (int)facId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    asociados.Add(new XElement(Fe + "CbteAsoc", new XElement(Fe + "Tipo", r.GetString(0).Trim()), new XElement(Fe + "PtoVta", r.GetString(1).Trim()),
                        new XElement(Fe + "Nro", r.GetString(2).Trim()), new XElement(Fe + "Cuit", r.GetString(3).Trim()), new XElement(Fe + "CbteFch", r.GetString(4).Trim())));
            }

            // Factura, nota de débito y nota de crédito: 1, 2, 3 en A; 6, 7, 8 en B; 11, 12, 13 en C.
            var tipo = nCom + (letra == "A" ? 0 : letra == "B" ? 5 : 10);
            // The ticket is fetched after all reads and may trigger a WSAA login. The same auth
            // element goes with both WSFE calls, along with the type computed above (for example,
            // nCom 3 with letter B gives 8).
            var ta = _wsaa.ObtenerTicketAcceso("wsfe");
            var auth = new XElement(Fe + "Auth", new XElement(Fe + "Token", ta.Token), new XElement(Fe + "Sign", ta.Sign), new XElement(Fe + "Cuit", _config["Afip:Cuit"]));
            var url = _config["Afip:WsfeUrl"]!;

            // Asks for the last number AFIP authorized for this point of sale and type. The
            // response is parsed even when it is a fault.
            var ultimo = AfipWsaaService.Soap(url, Fe.NamespaceName + "FECompUltimoAutorizado", new XElement(Fe + "FECompUltimoAutorizado",
                auth, new XElement(Fe + "PtoVta", pventa), new XElement(Fe + "CbteTipo", tipo)));
            var errores = Mensajes(ultimo, "Err");
            var nro = ultimo.Descendants(Fe + "CbteNro").FirstOrDefault();
            // Without a CbteNro, the Err messages become the error, or a generic message when AFIP
            // sent none.
            if (nro == null) return new CaeResultado { Error = errores.Count > 0 ? string.Join(" ", errores) : "Sin respuesta de la AFIP.", AvisosAfip = errores };
            // Example: a last authorized number of 41 means this comprobante is requested as 42.
            var numero = int.Parse(nro.Value) + 1;

            // En C no se discrimina el IVA: todo es neto.
            var neto = letra == "C" ? total : tasas.Sum(t => t.neto);
            // For A and B, neto and IVA are sums over facturas_iva: rows (21, 100, 21) and (10.5,
            // 50, 5.25) give 150 and 26.25. For C, IVA is zero and no Iva block is sent.
            var iva = letra == "C" ? 0m : tasas.Sum(t => t.iva);
            // Only digits are kept. An 11-digit document goes as DocTipo 80, any other non-empty
            // one as 96, and one with no digits as 99 with number 0. Example: 12-34567890-1 keeps
            // 11 digits and becomes type 80.
            var digitos = new string(documento.Where(char.IsDigit).ToArray());
            var (docTipo, docNro) = digitos.Length == 11 ? (80, digitos) : digitos.Length > 0 ? (96, digitos) : (99, "0");
            // One comprobante per request, so CbteDesde and CbteHasta are both the new number. The
            // untaxed, exempt and other-tax totals are sent as 0. The exchange rate uses the
            // invariant culture, so it always has a dot as decimal separator.
            var det = new XElement(Fe + "FECAEDetRequest",
                new XElement(Fe + "Concepto", concepto), new XElement(Fe + "DocTipo", docTipo), new XElement(Fe + "DocNro", docNro),
                new XElement(Fe + "CbteDesde", numero), new XElement(Fe + "CbteHasta", numero), new XElement(Fe + "CbteFch", fecha.ToString("yyyyMMdd")),
                new XElement(Fe + "ImpTotal", Importe(total)), new XElement(Fe + "ImpTotConc", "0"), new XElement(Fe + "ImpNeto", Importe(neto)),
                new XElement(Fe + "ImpOpEx", "0"), new XElement(Fe + "ImpTrib", "0"), new XElement(Fe + "ImpIVA", Importe(iva)),
                new XElement(Fe + "MonId", moneda), new XElement(Fe + "MonCotiz", cambio.ToString(CultureInfo.InvariantCulture)));
            // CbtesAsoc is added only when associated documents exist.
            if (asociados.Count > 0) det.Add(new XElement(Fe + "CbtesAsoc", asociados));
            // Each rate maps to an AlicIva Id. For example, 10.5 gives 4, and any rate not in the
            // list, such as 21, gives 5.
            if (letra != "C")
                det.Add(new XElement(Fe + "Iva", tasas.Select(t => new XElement(Fe + "AlicIva",
                    new XElement(Fe + "Id", t.tasa switch { 0m => 3, 10.5m => 4, 27m => 6, 5m => 8, 2.5m => 9, _ => 5 }),
                    new XElement(Fe + "BaseImp", Importe(t.neto)), new XElement(Fe + "Importe", Importe(t.iva))))));

            // CantReg 1 matches the single detail. The header repeats the point of sale and type
            // used in the last-number query.
            var resp = AfipWsaaService.Soap(url, Fe.NamespaceName + "FECAESolicitar", new XElement(Fe + "FECAESolicitar", auth,
                new XElement(Fe + "FeCAEReq",
                    new XElement(Fe + "FeCabReq", new XElement(Fe + "CantReg", 1), new XElement(Fe + "PtoVta", pventa), new XElement(Fe + "CbteTipo", tipo)),
                    new XElement(Fe + "FeDetReq", det))));
            // Observations come first, then errors. They are returned whether or not the request
            // is approved.
            var avisos = Mensajes(resp, "Obs").Concat(Mensajes(resp, "Err")).ToList();
            var detResp = resp.Descendants(Fe + "FECAEDetResponse").FirstOrDefault();
            // Only Resultado A counts as approved. A missing detail or any other result returns
            // the messages, or a generic rejection, and nothing is written.
            if (detResp?.Element(Fe + "Resultado")?.Value != "A")
                return new CaeResultado { Error = avisos.Count > 0 ? string.Join(" ", avisos) : "La AFIP rechazó el comprobante.", AvisosAfip = avisos };

            // CAEFchVto arrives as yyyyMMdd. The fiscal number pairs the point of sale with the
            // requested number, for example 0003-00000042.
            cae = detResp.Element(Fe + "CAE")!.Value;
            vence = DateTime.ParseExact(detResp.Element(Fe + "CAEFchVto")!.Value, "yyyyMMdd", CultureInfo.InvariantCulture);
            nfiscal = ComprobantesService.Formatear(pventa, numero);
            // This update matches on id only and runs outside any transaction. It is the only
            // write in this method.
            using (var cmd = new SqlCommand("UPDATE facturas SET cae = @cae, cae_vence = @vence, nfiscal = @nfiscal WHERE id = @id", cn))
            {
                cmd.Parameters.AddWithValue("@cae", cae);
                cmd.Parameters.AddWithValue("@vence", vence.Value);
                cmd.Parameters.AddWithValue("@nfiscal", nfiscal);
                cmd.Parameters.AddWithValue("@id", (int)facId);
                cmd.ExecuteNonQuery();
            }
            return new CaeResultado { Ok = true, Cae = cae, CaeVencimiento = vence, NumeroAsignado = nfiscal, AvisosAfip = avisos };
        }
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 2.345 becomes 2.34 and 2.355 becomes 2.36.
    /// The text always has two decimals and a dot.
    /// </summary>
    private static string Importe(decimal v) => Math.Round(v, 2).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Los Obs o Err de una respuesta, como "código: mensaje".</summary>
    private static List<string> Mensajes(XDocument d, string nombre)
        => d.Descendants(Fe + nombre).Select(e => e.Element(Fe + "Code")?.Value + ": " + e.Element(Fe + "Msg")?.Value).ToList();
}
