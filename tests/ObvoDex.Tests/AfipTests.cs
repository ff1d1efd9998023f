/*
 * Drives the AFIP endpoints through the in-memory API as user session "911". One test requests an
 * access ticket for each of three web services, checks that the status endpoint reports them all
 * as valid, and checks that an unknown service is refused. The other test covers getting a CAE
 * when the comprobante is created and asking for it afterwards through /api/ventas/cae, including
 * a repeated request and a rejection. xUnit builds a new instance for every test, so the
 * constructor calls Sembrar and opens a session before each one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static ObvoDex.Tests.VentasTests;

namespace ObvoDex.Tests;

[Collection("api")]
public class AfipTests
{
    readonly Api _api;
    readonly HttpClient _usuario;

    public AfipTests(Api api)
    {
        _api = api;
        Sembrar(api);
        _usuario = api.Cliente(api.Sesion("usuario", "911"));
    }

    [Fact]
    public async Task Tickets_de_acceso_por_servicio()
    {
        foreach (var s in new[] { "wsfe", "wsfecred", "ws_sr_constancia_inscripcion" })
        {
            var r = await Json(await _usuario.PostAsJsonAsync("/api/ventas/afip-solicitar-acceso", new { Servicio = s }));
            Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
            // Each ticket must stay valid for more than eleven hours from the moment of the check.
            Assert.True(r.GetProperty("hasta").GetDateTime() > DateTime.Now.AddHours(11));
        }
        var estado = (await Json(await _usuario.GetAsync("/api/ventas/afip-estado"))).GetProperty("servicios");
        // Once all three tickets are requested, every entry under "servicios" must report vigente
        // true. A service outside the three gets 400.
        Assert.All(estado.EnumerateArray(), e => Assert.True(e.GetProperty("vigente").GetBoolean()));
        Assert.Equal(HttpStatusCode.BadRequest, (await _usuario.PostAsJsonAsync("/api/ventas/afip-solicitar-acceso", new { Servicio = "otro" })).StatusCode);
    }

    [Fact]
    public async Task Cae_con_pago_digital_o_pedido_despues()
    {
        // A sale with medio 92 comes back with its CAE in the same response. The CAE must be
        // exactly 14 digits and expire ten days from today.
        var v = await Json(await _usuario.PostAsJsonAsync("/api/ventas/comprobante", Venta("C95", medio: 92)));
        var cae = v.GetProperty("cae");
        Assert.True(cae.GetProperty("ok").GetBoolean(), cae.ToString());
        Assert.Matches("^[0-9]{14}$", cae.GetProperty("cae").GetString());
        Assert.Equal(DateTime.Today.AddDays(10), cae.GetProperty("caeVencimiento").GetDateTime());
        var impresion = (await Json(await _usuario.GetAsync($"/api/ventas/impresion?nCom=1&id={v.GetProperty("id")}"))).GetProperty("encabezado");
        // The printed header must carry the same CAE and the assigned fiscal number, under the
        // keys cae and nfiscal.
        Assert.Equal([cae.GetProperty("cae").GetString(), cae.GetProperty("numeroAsignado").GetString()],
            new[] { "cae", "nfiscal" }.Select(k => impresion.GetProperty(k).GetString()));

        // Without that medio the response's cae is JSON null, and the CAE is requested separately.
        var sin = await Json(await _usuario.PostAsJsonAsync("/api/ventas/comprobante", Venta("C95")));
        Assert.Equal(JsonValueKind.Null, sin.GetProperty("cae").ValueKind);
        var pedido = new { NCom = 1, FacId = sin.GetProperty("id").GetInt32() };
        var primero = await Json(await _usuario.PostAsJsonAsync("/api/ventas/cae", pedido));
        var segundo = await Json(await _usuario.PostAsJsonAsync("/api/ventas/cae", pedido));
        // Two requests for the same FacId must return the same CAE, so a repeated request does not
        // produce a second one. The next line compares the fiscal numbers after dropping their
        // first five characters.
        Assert.Equal(primero.GetProperty("cae").GetString(), segundo.GetProperty("cae").GetString());
        // El número fiscal sigue al del comprobante anterior del mismo punto de venta y tipo.
        Assert.Equal(int.Parse(cae.GetProperty("numeroAsignado").GetString()![5..]) + 1, int.Parse(primero.GetProperty("numeroAsignado").GetString()![5..]));

        // An NCom of 8 is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _usuario.PostAsJsonAsync("/api/ventas/cae", new { NCom = 8, FacId = 1 })).StatusCode);
        // Factura A a un CUIT con el dígito verificador mal: la AFIP la rechaza.
        var a = await Json(await _usuario.PostAsJsonAsync("/api/ventas/comprobante", Venta("C96")));
        Assert.Equal("A", a.GetProperty("letra").GetString());
        var rechazo = await _usuario.PostAsJsonAsync("/api/ventas/cae", new { NCom = 1, FacId = a.GetProperty("id").GetInt32() });
        Assert.Equal(HttpStatusCode.BadRequest, rechazo.StatusCode);
        // The 400 body names the AFIP error code inside its error text.
        Assert.Contains("10015", (await Json(rechazo)).GetProperty("error").GetString());
    }
}
