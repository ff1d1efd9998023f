// Stand-in de la AFIP (solo desarrollo y pruebas): WSAA (loginCms) y WSFE (FECompUltimoAutorizado y
// FECAESolicitar) en un servicio HTTP chico en 127.0.0.1. No reconstruye los servicios de la AFIP: firma
// verificada, tickets propios, último número por CUIT, punto de venta y tipo, y los controles de importes.
// Variable: AFIP_PUERTO (8099).
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Xml.Linq;

var app = WebApplication.Create();
var tickets = new ConcurrentDictionary<string, (string sign, string servicio, DateTime hasta)>();
var ultimos = new ConcurrentDictionary<string, int>();
XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", fe = "http://ar.gov.afip.dif.FEV1/";

IResult Sobre(XElement cuerpo, int estado = 200) => Results.Content(
    new XElement(soap + "Envelope", new XElement(soap + "Body", cuerpo)).ToString(), "text/xml", null, estado);
IResult Falla(string texto) => Sobre(new XElement(soap + "Fault", new XElement("faultcode", "soapenv:Server"), new XElement("faultstring", texto)), 500);

app.MapPost("/ws/services/LoginCms", async (HttpRequest req) =>
{
    var cuerpo = await XDocument.LoadAsync(req.Body, LoadOptions.None, default);
    var cms = new SignedCms();
    try
    {
        cms.Decode(Convert.FromBase64String(cuerpo.Descendants().First(e => e.Name.LocalName == "in0").Value));
        // Only the signature is checked, against the certificate inside the CMS. The real WSAA
        // also rejects certificates it has not registered, so any self-made certificate logs in
        // here.
        cms.CheckSignature(verifySignatureOnly: true);
    }
    catch (Exception) { return Falla("cms.bad: la firma del CMS no es válida"); }
    var tra = XElement.Parse(System.Text.Encoding.UTF8.GetString(cms.ContentInfo.Content));
    var servicio = tra.Element("service")?.Value ?? "";
    var ahora = DateTimeOffset.Now;
    var hasta = ahora.AddHours(12);
    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
    var sign = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
    // The TRA's times and destination are ignored and a ticket is always issued. The real WSAA
    // rejects an out-of-window TRA and answers alreadyAuthenticated while a ticket is still live.
    tickets[token] = (sign, servicio, hasta.LocalDateTime);
    var ta = new XElement("loginTicketResponse", new XAttribute("version", "1.0"),
        new XElement("header", new XElement("source", "CN=wsaahomo"), new XElement("destination", cms.SignerInfos[0].Certificate?.Subject),
            new XElement("uniqueId", tra.Element("header")?.Element("uniqueId")?.Value),
            new XElement("generationTime", ahora.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")), new XElement("expirationTime", hasta.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"))),
        new XElement("credentials", new XElement("token", token), new XElement("sign", sign)));
    XNamespace wsaa = "http://wsaa.view.sua.dvadac.desein.afip.gov";
    return Sobre(new XElement(wsaa + "loginCmsResponse", new XElement(wsaa + "loginCmsReturn", ta.ToString())));
});

app.MapPost("/wsfev1/service.asmx", async (HttpRequest req) =>
{
    var pedido = (await XDocument.LoadAsync(req.Body, LoadOptions.None, default)).Descendants(soap + "Body").Elements().First();
    var accion = pedido.Name.LocalName;
    string V(XElement e, string n) => e.Descendants(fe + n).FirstOrDefault()?.Value ?? "";
    decimal D(XElement e, string n) => decimal.Parse(V(e, n) is var t && t != "" ? t : "0", CultureInfo.InvariantCulture);
    XElement Err(int codigo, string msg) => new(fe + "Err", new XElement(fe + "Code", codigo), new XElement(fe + "Msg", msg));
    XElement Respuesta(params object[] contenido) => new(fe + accion + "Response", new XElement(fe + accion + "Result", contenido));

    var auth = pedido.Element(fe + "Auth")!;
    if (!tickets.TryGetValue(V(auth, "Token"), out var t) || t.sign != V(auth, "Sign") || t.servicio != "wsfe" || t.hasta < DateTime.Now)
        return Sobre(Respuesta(new XElement(fe + "Errors", Err(600, "ValidacionDeToken: No validaron las firmas digitales o el token venció."))));
    var clave = $"{V(auth, "Cuit")}|{V(pedido, "PtoVta")}|{V(pedido, "CbteTipo")}";

    if (accion == "FECompUltimoAutorizado")
        return Sobre(Respuesta(new XElement(fe + "PtoVta", V(pedido, "PtoVta")), new XElement(fe + "CbteTipo", V(pedido, "CbteTipo")),
            new XElement(fe + "CbteNro", ultimos.GetValueOrDefault(clave))));
    // Other operations the real WSFE offers, such as FEDummy or the FEParamGet methods, get a SOAP
    // fault here.
    if (accion != "FECAESolicitar") return Falla("Operación desconocida: " + accion);

    // Only the first detail is read and CbteHasta is forced to CbteDesde, whereas the real WSFE
    // authorizes every detail of a batch.
    var det = pedido.Descendants(fe + "FECAEDetRequest").First();
    var nro = int.Parse(V(det, "CbteDesde"));
    var errores = new List<XElement>();
    if (nro != ultimos.GetValueOrDefault(clave) + 1)
        errores.Add(Err(10016, "El número o fecha del comprobante no se corresponde con el próximo a autorizar."));
    if (D(det, "ImpTotal") != D(det, "ImpNeto") + D(det, "ImpIVA") + D(det, "ImpOpEx") + D(det, "ImpTotConc") + D(det, "ImpTrib"))
        errores.Add(Err(10048, "ImpTotal debe ser igual a la suma de ImpTotConc + ImpNeto + ImpOpEx + ImpTrib + ImpIVA."));
    if (D(det, "ImpIVA") != det.Descendants(fe + "AlicIva").Sum(a => D(a, "Importe")))
        errores.Add(Err(10051, "La suma de los importes de AlicIva debe ser igual a ImpIVA."));
    var doc = V(det, "DocNro");
    if (V(det, "DocTipo") == "80" && !CuitValido(doc))
        errores.Add(Err(10015, $"El DocNro {doc} no es un CUIT válido."));

    var aprobado = errores.Count == 0;
    if (aprobado) ultimos[clave] = nro;
    var detResp = new XElement(fe + "FECAEDetResponse", new XElement(fe + "Concepto", V(det, "Concepto")),
        new XElement(fe + "DocTipo", V(det, "DocTipo")), new XElement(fe + "DocNro", doc), new XElement(fe + "CbteDesde", nro),
        new XElement(fe + "CbteHasta", nro), new XElement(fe + "CbteFch", V(det, "CbteFch")), new XElement(fe + "Resultado", aprobado ? "A" : "R"),
        new XElement(fe + "CAE", aprobado ? string.Concat(Enumerable.Range(0, 14).Select(_ => RandomNumberGenerator.GetInt32(10))) : ""),
        new XElement(fe + "CAEFchVto", aprobado ? DateTime.Today.AddDays(10).ToString("yyyyMMdd") : ""));
    return Sobre(Respuesta(
        new XElement(fe + "FeCabResp", new XElement(fe + "Cuit", V(auth, "Cuit")), new XElement(fe + "PtoVta", V(pedido, "PtoVta")),
            new XElement(fe + "CbteTipo", V(pedido, "CbteTipo")), new XElement(fe + "Resultado", aprobado ? "A" : "R")),
        new XElement(fe + "FeDetResp", detResp),
        errores.Count > 0 ? new XElement(fe + "Errors", errores) : null!));
});

static bool CuitValido(string cuit)
{
    if (cuit.Length != 11 || !cuit.All(char.IsDigit)) return false;
    var suma = new[] { 5, 4, 3, 2, 7, 6, 5, 4, 3, 2 }.Select((p, i) => p * (cuit[i] - '0')).Sum();
    var dv = 11 - suma % 11;
    return (dv == 11 ? 0 : dv == 10 ? 9 : dv) == cuit[10] - '0';
}

app.Run("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("AFIP_PUERTO") ?? "8099"));
