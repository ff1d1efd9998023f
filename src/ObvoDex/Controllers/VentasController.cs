/*
 * Serves the browser's sales screens. Each action checks its query or body input, calls one of the
 * injected services, and wraps the result in an object with an ok flag plus either data or an
 * error message. Rejected input and service failures give 400, and exceptions caught in an action
 * give 500. The session read through HttpContext.Sesion() supplies the issuer and, for seller
 * sessions, a seller code that is passed on to the services. Saving a sale may request a CAE from
 * AFIP at once; a failed request is reported inside the 200 response and does not undo the save.
 * The share and mail endpoints take a PDF that the browser sends as base64, and the public
 * pdf/{token} action later serves it.
 */
using ObvoDex.Models;
using WellaVan.Services;
using Microsoft.AspNetCore.Mvc;

namespace ObvoDex.Controllers
{
    // Ventas web. El JavaScript nunca arma SQL: pasa por acá.
    // Dispositivos y agentes no: [SoloTipos].
    [Route("api/[controller]")]
    [ApiController]
    [SoloTipos("usuario", "vendedor")]
    public class VentasController : ControllerBase
    {
        /// <summary>
        /// _comprobantes covers numbering, catalogs and saving sales and receipts; _web covers
        /// sharing, mailing, listings and account queries.
        /// </summary>
        private readonly ComprobantesService _comprobantes;
        private readonly AfipWsfeService _afipWsfe;
        private readonly AfipWsaaService _afipWsaa;
        private readonly ImpresionService _impresion;
        private readonly ComprobantesWebService _web;

        public VentasController(ComprobantesService comprobantes,
                                AfipWsfeService afipWsfe,
                                AfipWsaaService afipWsaa,
                                ImpresionService impresion,
                                ComprobantesWebService web)
        { _web = web; _comprobantes = comprobantes; _afipWsfe = afipWsfe; _afipWsaa = afipWsaa; _impresion = impresion; }


        // ----- IMPRESIÓN -----

        /// <summary>
        /// Todo lo que hace falta para imprimir UN comprobante.
        /// </summary>
        [HttpGet("impresion")]
        public IActionResult Impresion([FromQuery] int nCom,
                                        [FromQuery] long id,
                                        [FromQuery] int cuenta = 0,      // 0..60
                                        [FromQuery] int cuentaSerie = 0,
                                        [FromQuery] bool listas = false,
                                        [FromQuery] int sucursal = 0)
        {
            // Both identifiers must be positive. The remaining parameters fall back to their
            // defaults when they are absent.
            if (nCom <= 0 || id <= 0) return BadRequest(new { ok = false, error = "Falta nCom/id" });
            // cuenta is clamped rather than rejected, so 75 becomes 60 and -3 becomes 0. The
            // seller code from the session goes along with the request.
            var r = _impresion.Obtener(new ImpresionService.Parametros
            {
                NCom = nCom, Id = id,
                Cuenta = Math.Clamp(cuenta, 0, 60),
                CuentaSerie = cuentaSerie, Listas = listas,
                Sucursal = sucursal, Vendedor = VendedorDeLaSesion()
            }, out var err);
            // Obtener signals failure by returning null and filling err, and err becomes the 400
            // body.
            return r == null ? BadRequest(new { ok = false, error = err }) : Ok(r);
        }

        /// <summary>
        /// El detalle de varios comprobantes en renglones cortos, pedido en
        /// lote (hasta 5000 comprobantes).
        /// </summary>
        [HttpPost("items-varios")]
        public IActionResult ItemsVarios([FromBody] ItemsVariosPedido pedido)
        {
            try
            {
                // A missing body or a null list becomes an empty request. Only the first 5000
                // references are kept and the rest are dropped without notice, so a request with
                // 6000 items gets items for 5000.
                var comprobantes = (pedido?.Comprobantes ?? new List<ComprobanteRef>())
                    .Take(5000).Select(c => (c.NCom, c.Id));
                return Ok(new { ok = true, items = _impresion.ItemsVarios(comprobantes, VendedorDeLaSesion()) });
            }
            catch (Exception ex) { return StatusCode(500, new { ok = false, error = ex.Message }); }
        }

        /// <summary>
        /// Request body for items-varios. The list defaults to empty, so a body without the
        /// property still binds.
        /// </summary>
        public class ItemsVariosPedido
        {
            public List<ComprobanteRef> Comprobantes { get; set; } = new();
        }

        /// <summary>
        /// One reference: the comprobante type number and its id.
        /// </summary>
        public class ComprobanteRef
        {
            public int NCom { get; set; }
            public long Id { get; set; }
        }


        /// <summary>
        /// Estado del ticket de acceso de la AFIP para cada servicio.
        /// </summary>
        [HttpGet("afip-estado")]
        public IActionResult AfipEstado()
        {
            // Select is lazy, so ConsultarEstado runs for each listed service when the response is
            // serialized, not inside this method.
            var lista = ServiciosAfip.Select(s => _afipWsaa.ConsultarEstado(s));
            return Ok(new { ok = true, servicios = lista });
        }

        /// <summary>
        /// Servicios de la AFIP cuyo ticket de acceso se consulta o solicita.
        /// </summary>
        private static readonly string[] ServiciosAfip =
            { "wsfe", "wsfecred", "ws_sr_constancia_inscripcion" };

        /// <summary>
        /// Asks the WSAA service for an access ticket and returns its expiry. Only names listed in
        /// ServiciosAfip get that far.
        /// </summary>
        [HttpPost("afip-solicitar-acceso")]
        public IActionResult AfipSolicitarAcceso([FromBody] SolicitarAccesoRequest req)
        {
            // A null or empty Servicio is not in the list, so it is rejected before any call is
            // made.
            if (req == null || !ServiciosAfip.Contains(req.Servicio))
                return BadRequest(new { ok = false, error = "Servicio inválido" });
            try
            {
                var ta = _afipWsaa.ObtenerTicketAcceso(req.Servicio);
                return Ok(new { ok = true, servicio = req.Servicio, hasta = ta.Hasta });
            }
            catch (Exception ex) { return StatusCode(500, new { ok = false, error = ex.Message }); }
        }

        public class SolicitarAccesoRequest { public string Servicio { get; set; } = ""; }

        /// <summary>
        /// Próximo número disponible para la web.
        /// </summary>
        [HttpGet("proximo-numero")]
        public IActionResult ProximoNumero([FromQuery] int nCom, [FromQuery] string letra)
        {
            // Only the letter is checked here; nCom is passed on even when it is zero or negative.
            if (string.IsNullOrWhiteSpace(letra))
                return BadRequest(new { ok = false, error = "Falta la letra" });
            // Los comprobantes no fiscales usan la letra X.
            var ln = ComprobantesService.EsNoFiscal(nCom) ? "X" : letra;
            // On failure, num and formateado are ignored and only the error is returned.
            var (ok, num, formateado, error) = _comprobantes.ConsultarProximoNumeroInterno(nCom, ln);
            return ok
                ? Ok(new { ok = true, numero = num, formateado })
                : BadRequest(new { ok = false, error });
        }

        /// <summary>Tipos de comprobante disponibles para la web.</summary>
        [HttpGet("tipos-comprobante")]
        public IActionResult TiposComprobante()
        {
            try
            {
                var l = _comprobantes.ObtenerTiposComprobanteWeb();
                return Ok(new { ok = true, tipos = l });
            }
            catch (Exception ex) { return StatusCode(500, new { ok = false, error = ex.Message }); }
        }

        /// <summary>
        /// Letra que correspondería según el cliente, SIN reservar
        /// número — es solo una vista previa para elegir el tipo.
        /// </summary>
        [HttpGet("letra-preview")]
        public IActionResult LetraPreview([FromQuery] string idCliente)
        {
            try
            {
                // A missing idCliente is sent as an empty string, so PreviewLetra never receives
                // null.
                var letra = _comprobantes.PreviewLetra(idCliente ?? "");
                return Ok(new { ok = true, letra });
            }
            catch (Exception ex) { return StatusCode(500, new { ok = false, error = ex.Message }); }
        }

        /// <summary>
        /// The catalog lookups that follow share one pattern: any exception becomes a 500 that
        /// carries its message.
        /// </summary>
        [HttpGet("medios-pago")]
        public IActionResult MediosPago()
        {
            try { return Ok(new { ok = true, medios = _comprobantes.ObtenerMediosDePago() }); }
            catch (Exception ex) { return StatusCode(500, new { ok = false, error = ex.Message }); }
        }

        [HttpGet("tarjetas")]
        public IActionResult Tarjetas()
        {
            try { return Ok(new { ok = true, tarjetas = _comprobantes.ObtenerTarjetas() }); }
            catch (Exception ex) { return StatusCode(500, new { ok = false, error = ex.Message }); }
        }

        [HttpGet("planes-producto")]
        public IActionResult PlanesProducto([FromQuery] int producto)
        {
            // When the query parameter is absent, producto is 0 and is passed through unchecked.
            try { return Ok(new { ok = true, planes = _comprobantes.ObtenerPlanesProducto(producto) }); }
            catch (Exception ex) { return StatusCode(500, new { ok = false, error = ex.Message }); }
        }

        [HttpGet("bancos")]
        public IActionResult Bancos()
        {
            try { return Ok(new { ok = true, bancos = _comprobantes.ObtenerBancos() }); }
            catch (Exception ex) { return StatusCode(500, new { ok = false, error = ex.Message }); }
        }

        /// <summary>
        /// Alerta anti-duplicado: avisa si ese banco + talón ya fue cargado.
        /// </summary>
        [HttpGet("cheque-disponible")]
        public IActionResult ChequeDisponible([FromQuery] int bancoId, [FromQuery] string talon)
        {
            // A bank id of zero or less, or a blank talón, is refused before the lookup.
            if (bancoId <= 0 || string.IsNullOrWhiteSpace(talon))
                return BadRequest(new { ok = false, error = "Falta banco o talón" });
            try
            {
                // The four values from the check are forwarded to the browser unchanged.
                var (disponible, caja, movimiento, detalle) = _comprobantes.ChequearChequeDisponible(bancoId, talon);
                return Ok(new { ok = true, disponible, caja, movimiento, detalle });
            }
            catch (Exception ex) { return StatusCode(500, new { ok = false, error = ex.Message }); }
        }

        /// <summary>
        /// Guarda una venta y, si corresponde por el pago digital, pide el
        /// CAE en el momento.
        /// </summary>
        [HttpPost("comprobante")]
        public IActionResult GuardarComprobante([FromBody] ComprobanteDTO dto)
        {
            // Order matters here: the session is resolved, then the issuer, then the save, and
            // only then the CAE request.
            if (dto == null) return BadRequest(new { ok = false, error = "Comprobante vacío" });

            // El emisor sale de la sesión.
            var s = HttpContext.Sesion();
            if (s == null) return Unauthorized(new { ok = false, error = "Sesión vencida" });
            // The issuer comes from the session type and code. When it returns a forced seller,
            // that code overwrites the IdVendedor sent by the browser.
            var emisor = _comprobantes.ResolverEmisor(s.Tipo, s.Codigo);
            if (!emisor.Ok) return BadRequest(new { ok = false, error = emisor.Error });
            if (emisor.VendedorForzado != null) dto.IdVendedor = emisor.VendedorForzado;

            // res.Id from this save identifies the comprobante for the CAE request below.
            var res = _comprobantes.GuardarComprobante(dto, emisor.UsuarioCodigo);
            if (!res.Ok) return BadRequest(new { ok = false, error = res.Error });

            // Un pendiente NO va a la AFIP todavía.
            object cae = null;
            // The CAE is requested only after a successful save, only for comprobantes that are
            // not pending, and only when PideCaePorPagoDigital agrees for that type and id.
            if (!dto.Pendiente && _comprobantes.PideCaePorPagoDigital(dto.NCom, res.Id))
            {
                // Success, rejection and exceptions all produce the same anonymous shape, so the
                // browser can read cae.ok, cae.error and the other fields without knowing which
                // case happened. The sale stays saved in every case.
                try
                {
                    var r = _afipWsfe.SolicitarCae(dto.NCom, res.Id);
                    cae = r.Ok
                        ? new { ok = true, error = (string)null, cae = r.Cae,
                              caeVencimiento = r.CaeVencimiento, numeroAsignado = r.NumeroAsignado,
                              avisosAfip = r.AvisosAfip }
                        : new { ok = false, error = r.Error, cae = (string)null,
                              caeVencimiento = (DateTime?)null, numeroAsignado = (string)null,
                              avisosAfip = r.AvisosAfip };
                }
                catch (Exception ex)
                { cae = new { ok = false, error = ex.Message, cae = (string)null,
                      caeVencimiento = (DateTime?)null, numeroAsignado = (string)null, avisosAfip = Array.Empty<string>() }; }
            }

            // cae stays null when no request was made, which lets the browser tell "not requested"
            // apart from "requested and failed".
            return Ok(new
            {
                ok = true, id = res.Id, numero = res.Numero, nfiscal = res.NFiscal, letra = res.Letra,
                total = res.Total, debe = res.Debe, cae
            });
        }

        /// <summary>
        /// Reintenta pedir el CAE de un comprobante que quedó sin uno.
        /// </summary>
        [HttpPost("cae")]
        public IActionResult PedirCae([FromBody] PedirCaeDTO dto)
        {
            // nCom is not checked for being positive here, but a non-fiscal type is refused before
            // the AFIP service is contacted.
            if (dto == null || dto.FacId <= 0)
                return BadRequest(new { ok = false, error = "Falta nCom/facId" });
            if (ComprobantesService.EsNoFiscal(dto.NCom))
                return BadRequest(new { ok = false, error = "Este comprobante no lleva CAE." });

            // Unlike GuardarComprobante, this action does not catch exceptions from SolicitarCae.
            var r = _afipWsfe.SolicitarCae(dto.NCom, dto.FacId);
            if (!r.Ok)
                return BadRequest(new { ok = false, error = r.Error, avisosAfip = r.AvisosAfip });

            return Ok(new { ok = true, cae = r.Cae, caeVencimiento = r.CaeVencimiento, numeroAsignado = r.NumeroAsignado, avisosAfip = r.AvisosAfip });
        }

        /// <summary>
        /// El código del vendedor de la sesión, o null si la sesión no es de
        /// un vendedor.
        /// </summary>
        private string VendedorDeLaSesion()
        {
            // Any other session type, or no session at all, gives null. Callers in this controller
            // skip the seller-client check when the result is null.
            var s = HttpContext.Sesion();
            return s != null && s.Tipo == "vendedor" ? s.Codigo : null;
        }

        // ===================== COMPARTIR POR WHATSAPP =====================

        /// <summary>
        /// El navegador genera el PDF y lo manda en base64; la API lo guarda
        /// y devuelve el token y los datos del cliente para compartirlo.
        /// </summary>
        public class CompartirRequest
        {
            public int NCom { get; set; }
            public long Id { get; set; }
            /// <summary>
            /// For example, "data:application/pdf;base64,AAAA" is reduced to "AAAA" before
            /// decoding.
            /// </summary>
            public string Pdf { get; set; } // puede venir con el prefijo data:
        }

        /// <summary>
        /// The 20,000,000-byte limit applies to the whole JSON body. Because base64 inflates data
        /// by 4/3, the decoded PDF can be at most about 15 MB.
        /// </summary>
        [HttpPost("compartir")]
        [RequestSizeLimit(20_000_000)]
        public IActionResult Compartir([FromBody] CompartirRequest req)
        {
            // Both ids must be positive and the PDF text must not be blank.
            if (req == null || req.NCom <= 0 || req.Id <= 0 || string.IsNullOrWhiteSpace(req.Pdf))
                return BadRequest(new { ok = false, error = "Faltan datos." });
            byte[] pdf;
            try
            {
                var b64 = req.Pdf;
                // When the text starts with "data:" and contains a comma, everything up to and
                // including the first comma is removed. Plain base64 is decoded as it is.
                var coma = b64.IndexOf(','); // data:application/pdf;base64,
                if (b64.StartsWith("data:") && coma > 0) b64 = b64[(coma + 1)..];
                // Invalid base64 throws, and the catch turns that into a 400.
                pdf = Convert.FromBase64String(b64);
            }
            catch { return BadRequest(new { ok = false, error = "El PDF no llegó bien." }); }

            var s = HttpContext.Sesion();
            // The uploader is recorded as "tipo:codigo". With no session both parts are empty and
            // the string is just ":". The seller code is passed separately.
            var r = _web.GuardarPdf(req.NCom, req.Id, pdf, s?.Tipo + ":" + s?.Codigo, VendedorDeLaSesion());
            if (!r.Ok) return BadRequest(new { ok = false, error = r.Error });
            return Ok(new
            {
                ok = true, token = r.Token, cliente = r.Cliente,
                precelular = r.Precelular, celular = r.Celular,
                numero = r.Numero, total = r.Total
            });
        }

        /// <summary>
        /// Request body for sharing a customer's account statement rather than a single
        /// comprobante.
        /// </summary>
        public class CompartirCuentaRequest
        {
            public string Cliente { get; set; }
            public string Pdf { get; set; }
        }

        /// <summary>
        /// El PDF de la cuenta del cliente, para mandarlo por WhatsApp.
        /// </summary>
        [HttpPost("compartir-cuenta")]
        [RequestSizeLimit(20_000_000)]
        public IActionResult CompartirCuenta([FromBody] CompartirCuentaRequest req)
        {
            if (req == null || string.IsNullOrWhiteSpace(req.Cliente) || string.IsNullOrWhiteSpace(req.Pdf))
                return BadRequest(new { ok = false, error = "Faltan datos." });
            // The seller-client check runs before the PDF is decoded, so a refused seller never
            // triggers decoding.
            var vendedorSesion = VendedorDeLaSesion();
            if (vendedorSesion != null && !_web.VendedorPuedeVerCliente(vendedorSesion, req.Cliente))
                return BadRequest(new { ok = false, error = "Este cliente no está asignado a tu usuario." });
            byte[] pdf;
            try
            {
                var b64 = req.Pdf;
                var coma = b64.IndexOf(',');
                if (b64.StartsWith("data:") && coma > 0) b64 = b64[(coma + 1)..];
                pdf = Convert.FromBase64String(b64);
            }
            catch { return BadRequest(new { ok = false, error = "El PDF no llegó bien." }); }

            var s = HttpContext.Sesion();
            // No seller code is passed here, because the restriction was already applied above.
            var r = _web.GuardarPdfCuenta(req.Cliente, pdf, s?.Tipo + ":" + s?.Codigo);
            if (!r.Ok) return BadRequest(new { ok = false, error = r.Error });
            return Ok(new
            {
                ok = true, token = r.Token, cliente = r.Cliente,
                precelular = r.Precelular, celular = r.Celular
            });
        }

        // ===================== ENVIAR POR MAIL =====================

        /// <summary>
        /// Los mails de destino que tiene el comprobante.
        /// </summary>
        [HttpGet("email-destinos")]
        public IActionResult MailsDestino([FromQuery] int nCom, [FromQuery] long id)
        {
            // nCom and id are not checked here; the service receives them as sent, together with
            // the session's seller code.
            var (ok, error, mails) = _web.MailsDelComprobante(nCom, id, VendedorDeLaSesion());
            return ok ? Ok(new { ok = true, mails }) : BadRequest(new { ok = false, error });
        }

        public class EmailComprobanteRequest
        {
            public int NCom { get; set; }
            public long Id { get; set; }
            public string Pdf { get; set; }
            public string Email { get; set; }
        }

        /// <summary>
        /// Envía por mail el PDF que genera el navegador.
        /// </summary>
        [HttpPost("email")]
        [RequestSizeLimit(20_000_000)]
        public IActionResult EnviarPorMail([FromBody] EmailComprobanteRequest req)
        {
            // Same checks as Compartir. The Email field is not required at this point.
            if (req == null || req.NCom <= 0 || req.Id <= 0 || string.IsNullOrWhiteSpace(req.Pdf))
                return BadRequest(new { ok = false, error = "Faltan datos." });
            byte[] pdf;
            try
            {
                var b64 = req.Pdf;
                var coma = b64.IndexOf(',');
                if (b64.StartsWith("data:") && coma > 0) b64 = b64[(coma + 1)..];
                pdf = Convert.FromBase64String(b64);
            }
            catch { return BadRequest(new { ok = false, error = "El PDF no llegó bien." }); }

            // A missing Email is sent as an empty string, so the service decides what an empty
            // address means.
            var (ok, error) = _web.EnviarPorMail(req.NCom, req.Id, pdf, req.Email ?? "", VendedorDeLaSesion());
            return ok ? Ok(new { ok = true }) : BadRequest(new { ok = false, error });
        }

        /// <summary>El PDF que abre el cliente desde su mensaje de WhatsApp.</summary>
        [HttpGet("pdf/{token}")]
        [Publico]
        public IActionResult PdfPorToken(string token)
        {
            // The token alone picks the PDF. The [Publico] route lets the customer's WhatsApp link
            // reach it.
            var (pdf, numero) = _web.PdfPorToken(token);
            // A null or empty PDF gives a plain-text 404, not the usual ok/error object.
            if (pdf == null || pdf.Length == 0)
                return NotFound("El comprobante no está disponible.");
            // Serving it inline lets the browser display the PDF. The comprobante number becomes
            // part of the file name.
            Response.Headers["Content-Disposition"] = "inline; filename=\"comprobante-" + numero + ".pdf\"";
            return File(pdf, "application/pdf");
        }

        // ===================== CONSULTAS =====================

        [HttpGet("tipos-emitidos")]
        public IActionResult TiposEmitidos()
            => Ok(new { ok = true, tipos = _web.TiposEmitidos() });

        /// <summary>
        /// limite defaults to 0 and is passed to the service unchanged.
        /// </summary>
        [HttpGet("emitidos")]
        public IActionResult Emitidos([FromQuery] int nCom, [FromQuery] string desde, [FromQuery] string hasta,
                                      [FromQuery] string texto, [FromQuery] string cliente, [FromQuery] int limite = 0)
        {
            // Dates are parsed with the invariant culture. A missing or unreadable desde falls
            // back to 30 days before today at midnight.
            DateTime fDesde = DateTime.TryParse(desde, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.Today.AddDays(-30);
            // A missing or unreadable hasta falls back to today at midnight.
            DateTime fHasta = DateTime.TryParse(hasta, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var h) ? h : DateTime.Today;
            var (filas, resumen, error) = _web.Emitidos(nCom, fDesde, fHasta, texto, cliente, VendedorDeLaSesion(), limite);
            // Emitidos signals failure with a null filas.
            return filas == null ? BadRequest(new { ok = false, error }) : Ok(new { ok = true, filas, resumen });
        }

        /// <summary>Cuenta corriente de un cliente.</summary>
        [HttpGet("ctacte")]
        public IActionResult CuentaCorriente([FromQuery] string cliente, [FromQuery] string desde, [FromQuery] string comps)
        {
            // For seller sessions, the client must be in that seller's portfolio before any data
            // is read.
            if (string.IsNullOrWhiteSpace(cliente))
                return BadRequest(new { ok = false, error = "Falta el cliente." });
            var vendedorSesion = VendedorDeLaSesion();
            if (vendedorSesion != null && !_web.VendedorPuedeVerCliente(vendedorSesion, cliente))
                return BadRequest(new { ok = false, error = "Este cliente no está asignado a tu usuario." });
            // A missing or unreadable desde becomes 1900-01-01, which starts the statement at the
            // earliest possible date.
            DateTime f = DateTime.TryParse(desde, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d) ? d : new DateTime(1900, 1, 1);
            // comps is a comma-separated list of type numbers. Blank entries are removed, and
            // entries that are not numbers or not positive are dropped, so "1, x,3,,-2" yields 1
            // and 3.
            var comprobantes = (comps ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => int.TryParse(x.Trim(), out var n) ? n : 0).Where(n => n > 0);
            var r = _web.Cuenta(cliente, f, comprobantes);
            // On success the service result itself is the response body.
            return r.Ok ? Ok(r) : BadRequest(new { ok = false, error = r.Error });
        }

        /// <summary>
        /// Guarda un recibo (nCom=8).
        /// </summary>
        [HttpPost("recibo")]
        public IActionResult Recibo([FromBody] ComprobantesService.ReciboDTO dto)
        {
            // Follows the same issuer resolution as GuardarComprobante, with an extra portfolio
            // check for sellers.
            if (dto == null) return BadRequest(new { ok = false, error = "Recibo vacío" });

            // El emisor sale de la sesión.
            var s = HttpContext.Sesion();
            if (s == null) return Unauthorized(new { ok = false, error = "Sesión vencida" });
            var emisor = _comprobantes.ResolverEmisor(s.Tipo, s.Codigo);
            if (!emisor.Ok) return BadRequest(new { ok = false, error = emisor.Error });
            // Un vendedor solo imputa a SU cartera y queda como vendedor del recibo.
            if (emisor.VendedorForzado != null)
            {
                // A seller may only issue a recibo for a client in their own portfolio. The
                // seller's code then replaces IdVendedor.
                if (!_web.VendedorPuedeVerCliente(emisor.VendedorForzado, dto.IdCliente))
                    return BadRequest(new { ok = false, error = "Este cliente no está asignado a tu usuario." });
                dto.IdVendedor = emisor.VendedorForzado;
            }

            var res = _comprobantes.GuardarRecibo(dto, emisor.UsuarioCodigo);
            if (!res.Ok) return BadRequest(new { ok = false, error = res.Error });
            // The response always reports nCom as 8.
            return Ok(new { ok = true, nCom = 8, id = res.Id, numero = res.Numero, nfiscal = res.NFiscal, letra = res.Letra, total = res.Total });
        }
    }
}
