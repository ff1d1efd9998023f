/*
 * Tests account-related sales features: sharing a sale PDF behind a token link, emailing it,
 * listing issued documents, the customer running account, and SaldosService recomputing and
 * listing balances. The constructor reuses VentasTests.Sembrar, then adds customers C97 and C98
 * and supplier 97 with three purchases. It opens a usuario (911) and a vendedor (V95) client.
 * Vender issues the standard sale for a customer through the usuario session and returns its id,
 * so most tests start from their own fresh documents.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WellaVan.Services;
using Xunit;
using static ObvoDex.Tests.VentasTests;

namespace ObvoDex.Tests;

[Collection("api")]
public class CuentasTests
{
    readonly Api _api;
    readonly HttpClient _usuario, _vendedor;
    /// <summary>
    /// Arbitrary bytes with a PDF header; the tests compare them byte for byte after the round
    /// trip.
    /// </summary>
    static readonly byte[] Pdf = "%PDF-1.4 prueba"u8.ToArray();

    public CuentasTests(Api api)
    {
        _api = api;
        Sembrar(api);
        // C97 has two emails joined by "; " and phone numbers; the purchases for 97 total 500
        // (nCom 1), 120 (nCom 8) and 999 (nCom 4), used for the supplier balance below.
        api.Sql("""
            DELETE FROM clientes WHERE codigo IN ('C97', 'C98');
            DELETE FROM facturas WHERE cliente IN ('C97', 'C98');
            DELETE FROM proveedores WHERE codigo = 97;
            DELETE FROM compras WHERE proveedor = 97;
            INSERT INTO clientes (codigo, descrip, iva_condicion, vendedor, email, precelular, celular, activado) VALUES
                ('C97', 'Cuenta Corriente', 'CF', 'V95', 'cc@cliente.example; otro@cliente.example', '11', '5555', 1),
                ('C98', 'Pago de más', 'CF', 'V95', '', '', '', 1);
            INSERT INTO proveedores (codigo, descrip, activado) VALUES (97, 'Proveedor 97', 1);
            INSERT INTO compras (proveedor, fecha, ncom, total) VALUES (97, GETDATE(), 1, 500), (97, GETDATE(), 8, 120), (97, GETDATE(), 4, 999);
            """);
        _usuario = api.Cliente(api.Sesion("usuario", "911"));
        _vendedor = api.Cliente(api.Sesion("vendedor", "V95"));
    }

    /// <summary>
    /// The standard sale totals 202,50, so the default payment of 100 leaves 102,50 owed.
    /// </summary>
    async Task<int> Vender(string cliente, decimal pago = 100)
        => (await Json(await _usuario.PostAsJsonAsync("/api/ventas/comprobante", Venta(cliente, pago: pago)))).GetProperty("id").GetInt32();

    [Fact]
    public async Task Compartir_y_abrir_el_pdf_sin_sesion()
    {
        var id = await Vender("C97");
        // The PDF goes as a data URL; compartir-cuenta below shows bare base64 is accepted too.
        var r = await Json(await _vendedor.PostAsJsonAsync("/api/ventas/compartir", new { NCom = 1, Id = id, Pdf = "data:application/pdf;base64," + Convert.ToBase64String(Pdf) }));
        // A decimal can serialize as 202.5 or 202.50, so Replace normalizes before comparing.
        Assert.Equal(["Cuenta Corriente", "11", "5555", "202.5"], new[] { "cliente", "precelular", "celular", "total" }.Select(k => r.GetProperty(k).ToString().Replace("202.50", "202.5")));
        // The link is opened with no session; only the token grants access.
        var pdf = await _api.Cliente().GetAsync("/api/ventas/pdf/" + r.GetProperty("token").GetString());
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
        Assert.Equal(Pdf, await pdf.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await _api.Cliente().GetAsync("/api/ventas/pdf/nada")).StatusCode);
        // A payload that is not base64 gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _vendedor.PostAsJsonAsync("/api/ventas/compartir", new { NCom = 1, Id = id, Pdf = "no es base64" })).StatusCode);
        var ajena = await Vender("C96");
        // C96 belongs to seller OTRO, so V95 cannot share its sale even though it exists.
        Assert.Equal(HttpStatusCode.BadRequest, (await _vendedor.PostAsJsonAsync("/api/ventas/compartir", new { NCom = 1, Id = ajena, Pdf = Convert.ToBase64String(Pdf) })).StatusCode);

        var cuenta = await Json(await _vendedor.PostAsJsonAsync("/api/ventas/compartir-cuenta", new { Cliente = "C97", Pdf = Convert.ToBase64String(Pdf) }));
        Assert.Equal(Pdf, await _api.Cliente().GetByteArrayAsync("/api/ventas/pdf/" + cuenta.GetProperty("token").GetString()));
        Assert.Equal(HttpStatusCode.BadRequest, (await _vendedor.PostAsJsonAsync("/api/ventas/compartir-cuenta", new { Cliente = "C96", Pdf = Convert.ToBase64String(Pdf) })).StatusCode);
    }

    [Fact]
    public async Task Mail_con_el_pdf()
    {
        var id = await Vender("C97");
        // The customer's email field is split on ';' and trimmed into separate addresses.
        var destinos = await Json(await _usuario.GetAsync($"/api/ventas/email-destinos?nCom=1&id={id}"));
        Assert.Equal("[\"cc@cliente.example\",\"otro@cliente.example\"]", destinos.GetProperty("mails").ToString());
        // Counting captured mails first lets Skip isolate exactly the one this request sends.
        var antes = Api.Correos().Count;
        var pedido = new { NCom = 1, Id = id, Pdf = Convert.ToBase64String(Pdf) };
        Assert.Equal(HttpStatusCode.OK, (await _usuario.PostAsJsonAsync("/api/ventas/email", pedido)).StatusCode);
        var mail = Assert.Single(Api.Correos().Skip(antes));
        Assert.Contains("To: cc@cliente.example, otro@cliente.example", mail);
        // The attachment name carries the formatted number with its 0005 point of sale.
        Assert.Contains("comprobante-0005-", mail);
        Assert.Contains(Convert.ToBase64String(Pdf), mail);

        var config = _api.Services.GetRequiredService<IConfiguration>();
        // With no SMTP user, the endpoint answers with the AyudaSinCuenta text instead of sending;
        // finally puts the value back for other tests.
        config["Smtp:User"] = "";
        try { Assert.Equal(CorreoSmtp.AyudaSinCuenta, (await Json(await _usuario.PostAsJsonAsync("/api/ventas/email", pedido))).GetProperty("error").GetString()); }
        finally { config["Smtp:User"] = "ventas@telsalix.example"; }
    }

    [Fact]
    public async Task Emitidos_con_filtros()
    {
        await Vender("C97");
        await Vender("C97");
        Assert.Contains("Factura", (await Json(await _usuario.GetAsync("/api/ventas/tipos-emitidos"))).GetProperty("tipos").ToString());
        // texto matches the customer name "Cuenta Corriente".
        var e = await Json(await _usuario.GetAsync("/api/ventas/emitidos?nCom=1&texto=corriente&cliente=C97"));
        Assert.True(e.GetProperty("resumen").GetProperty("cantidad").GetInt32() >= 2);
        Assert.All(e.GetProperty("filas").EnumerateArray(), f => Assert.Equal("C97", f.GetProperty("cliente").GetString()));
        // limite caps the number of rows returned.
        Assert.Equal(1, (await Json(await _usuario.GetAsync("/api/ventas/emitidos?nCom=1&cliente=C97&limite=1"))).GetProperty("filas").GetArrayLength());
        // A date range in 2000 excludes today's documents.
        Assert.Equal(0, (await Json(await _usuario.GetAsync("/api/ventas/emitidos?nCom=1&cliente=C97&desde=2000-01-01&hasta=2000-12-31"))).GetProperty("filas").GetArrayLength());
        // Un vendedor ve solo los suyos (los de arriba los emitió un usuario).
        Assert.Equal(0, (await Json(await _vendedor.GetAsync("/api/ventas/emitidos?nCom=1&cliente=C97"))).GetProperty("filas").GetArrayLength());
    }

    [Fact]
    public async Task Cuenta_corriente_y_saldos()
    {
        await Vender("C97");
        await _usuario.PostAsJsonAsync("/api/ventas/recibo", new { IdCliente = "C97", Pagos = new[] { new { MedioDePagoId = 91, Monto = 50 } } });
        // Factura 202,50, pagado con ella 100, recibo 50.
        var c = await Json(await _vendedor.GetAsync("/api/ventas/ctacte?cliente=C97"));
        // The constructor removes C97's earlier invoices, so the balance is exact: 202,50 − 100 −
        // 50 = 52,50, listed as invoice, payment with it, then receipt.
        Assert.Equal(52.5m, c.GetProperty("saldo").GetDecimal());
        Assert.Equal([(202.5m, 0m), (0m, 100m), (0m, 50m)],
            c.GetProperty("movimientos").EnumerateArray().Select(m => (m.GetProperty("debe").GetDecimal(), m.GetProperty("haber").GetDecimal())));
        var manana = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
        // Starting tomorrow leaves a single opening row that carries the balance so far.
        var inicial = Assert.Single((await Json(await _vendedor.GetAsync("/api/ventas/ctacte?cliente=C97&desde=" + manana))).GetProperty("movimientos").EnumerateArray());
        Assert.Equal(52.5m, inicial.GetProperty("saldo").GetDecimal());
        // comps=8 keeps only receipts, so the balance is the 50 paid, as −50.
        Assert.Equal(-50m, (await Json(await _vendedor.GetAsync("/api/ventas/ctacte?cliente=C97&comps=8"))).GetProperty("saldo").GetDecimal());
        // C96 is not V95's customer.
        Assert.Equal(HttpStatusCode.BadRequest, (await _vendedor.GetAsync("/api/ventas/ctacte?cliente=C96")).StatusCode);
        // Pagado de más: el vuelto no cuenta, lo pagado con la factura llega a su total.
        await Vender("C98", 300);
        Assert.Equal(0m, (await Json(await _vendedor.GetAsync("/api/ventas/ctacte?cliente=C98"))).GetProperty("saldo").GetDecimal());

        // Stale balances: 10 for C96 and −97,5 for C98 (the change that should not count).
        _api.Sql("DELETE FROM cliensaldos WHERE codigo IN ('C96', 'C98'); INSERT INTO cliensaldos (codigo, facturado, saldo) VALUES ('C96', 0, 10), ('C98', 0, -97.5)");
        var saldos = _api.Servicio<SaldosService>();
        // Four client codes, one repeated and one unknown, plus one supplier, must sum to 3
        // updated.
        Assert.Equal(3, saldos.Reactualizar("clientes", ["C97", "C97", "C98", "NADIE"], null).ok + saldos.Reactualizar("proveedores", ["97"], null).ok);
        // Recomputing clears C98's stale −97,5 to 0.
        Assert.Equal(0m, Convert.ToDecimal(_api.Sql("SELECT saldo FROM cliensaldos WHERE codigo = 'C98'")));
        Assert.Equal(52.5m, saldos.Listar("clientes", "V95").Single(f => f.Codigo == "C97").Saldo);
        Assert.DoesNotContain(saldos.Listar("clientes", "V95"), f => f.Codigo == "C96");
        // V95 is not reset here; the next Sembrar deletes and reinserts it.
        _api.Sql("UPDATE vendedores SET cobra_todos = 1 WHERE codigo = 'V95'");
        Assert.Contains(saldos.Listar("clientes", "V95"), f => f.Codigo == "C96");
        // El presupuesto (nCom 4) no cuenta.
        Assert.Equal(380m, saldos.Listar("proveedores", null).Single(f => f.Codigo == "97").Saldo);
        Assert.Contains("C97", saldos.Codigos("clientes"));
        Assert.Contains("97", saldos.Codigos("proveedores"));
    }
}
