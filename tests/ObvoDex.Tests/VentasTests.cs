/*
 * Tests the sales API and provides seed data and helpers that the other sales test classes import.
 * Sembrar recreates user 911, seller V95, customers C95 and C96, payment methods, card, bank,
 * plans and stock for product 9501. Venta builds the standard sale body and Json parses any
 * response without checking its status. The tests cover lookup endpoints, issuing an invoice with
 * discounts and a partial payment, and a seller's sale and cheque receipt.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace ObvoDex.Tests;

[Collection("api")]
public class VentasTests
{
    readonly Api _api;
    readonly HttpClient _usuario, _vendedor;

    public VentasTests(Api api)
    {
        _api = api;
        Sembrar(api);
        _usuario = api.Cliente(api.Sesion("usuario", "911"));
        _vendedor = api.Cliente(api.Sesion("vendedor", "V95"));
    }

    /// <summary>Usuario 911, vendedor V95, clientes C95 (consumidor final, de V95) y C96 (inscripto, CUIT mal), medios 91 y 92 (digital).</summary>
    public static void Sembrar(Api api)
    {
        // Deleting before inserting lets every constructor run it again; only the 3 cuotas plan is
        // active and deposit 1 holds 10 of 9501.
        api.Sql("""
            DELETE FROM usuarios WHERE codigo = 911;
            DELETE FROM vendedores WHERE codigo = 'V95';
            DELETE FROM clientes WHERE codigo IN ('C95', 'C96');
            DELETE FROM medios_pago WHERE id IN (91, 92);
            DELETE FROM tarjetas WHERE id = 91;
            DELETE FROM bancos WHERE id = 91;
            DELETE FROM finan_planes WHERE producto = 9501;
            DELETE FROM stock WHERE producto = 9501;
            INSERT INTO usuarios (codigo, nombre, activado) VALUES (911, 'vu', 1);
            INSERT INTO vendedores (codigo, descrip, activado) VALUES ('V95', 'Vendedora', 1);
            INSERT INTO clientes (codigo, descrip, iva_condicion, vendedor, documento) VALUES
                ('C95', 'Consumidor', 'CF', 'V95', ''), ('C96', 'Inscripto', 'RI', 'OTRO', '30712345678');
            INSERT INTO medios_pago (id, descrip, digital) VALUES (91, 'Efectivo', 0), (92, 'Transferencia', 1);
            INSERT INTO tarjetas (id, descrip) VALUES (91, 'Tarjeta 91');
            INSERT INTO bancos (id, descrip) VALUES (91, 'Banco 91');
            INSERT INTO finan_planes (producto, descrip, cuotas, recargo, activado, borrado) VALUES
                (9501, '3 cuotas', 3, 10, 1, 0), (9501, '6 cuotas', 6, 20, 0, 0);
            INSERT INTO stock (producto, deposito, stock) VALUES (9501, 1, 10);
            """);
    }

    /// <summary>
    /// Item 1 is 2 × 100 with 10 % and 5 off at 21 % VAT, drawn from deposit 1; item 2 is 50 at
    /// 10,5 %; the document takes another 10 %.
    /// </summary>
    public static object Venta(string cliente, int medio = 91, decimal pago = 100, string vendedor = "0000000") => new
    {
        NCom = 1, IdCliente = cliente, IdVendedor = vendedor, DescuentoPorce = 10,
        Items = new object[]
        {
            new { IdProducto = 9501, Descripcion = "Remera", Cantidad = 2, PrecioUnitario = 100, DescuentoPorce = 10, DescuentoCantidad = 5, IvaPorce = 21, Deposito = 1 },
            new { IdProducto = 9502, Descripcion = "Media", Cantidad = 1, PrecioUnitario = 50, IvaPorce = 10.5 },
        },
        Pagos = new[] { new { MedioDePagoId = medio, Monto = pago } },
    };

    /// <summary>
    /// Error responses also carry JSON, so tests read their "error" property with this too.
    /// </summary>
    public static async Task<JsonElement> Json(HttpResponseMessage r)
        => JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Joins one field of each element with commas, so Contains can check neighbours in order.
    /// </summary>
    static string Nombres(JsonElement lista, string campo)
        => string.Join(",", lista.EnumerateArray().Select(x => x.GetProperty(campo).ToString()));

    [Fact]
    public async Task Consultas_para_vender()
    {
        var n = await Json(await _usuario.GetAsync("/api/ventas/proximo-numero?nCom=4&letra=A"));
        // Numbers are formatted with the 0005 point of sale in front.
        Assert.StartsWith("0005-", n.GetProperty("formateado").GetString());
        // Without letra the next number cannot be chosen.
        Assert.Equal(HttpStatusCode.BadRequest, (await _usuario.GetAsync("/api/ventas/proximo-numero?nCom=1")).StatusCode);
        Assert.Contains("Factura", Nombres((await Json(await _usuario.GetAsync("/api/ventas/tipos-comprobante"))).GetProperty("tipos"), "descrip"));

        async Task<string?> Letra(string c) => (await Json(await _vendedor.GetAsync("/api/ventas/letra-preview?idCliente=" + c))).GetProperty("letra").GetString();
        // The company is RI: an RI customer gets A, a final consumer B.
        Assert.Equal(["A", "B"], [await Letra("C96"), await Letra("C95")]);
        _api.Sql("UPDATE config SET iva_condicion = 'MT'");
        // With the company as MT the letter is C; finally restores RI.
        try { Assert.Equal("C", await Letra("C96")); }
        finally { _api.Sql("UPDATE config SET iva_condicion = 'RI'"); }

        Assert.Contains("Efectivo,Transferencia", Nombres((await Json(await _usuario.GetAsync("/api/ventas/medios-pago"))).GetProperty("medios"), "descrip"));
        Assert.Contains("Tarjeta 91", Nombres((await Json(await _usuario.GetAsync("/api/ventas/tarjetas"))).GetProperty("tarjetas"), "descrip"));
        Assert.Contains("Banco 91", Nombres((await Json(await _usuario.GetAsync("/api/ventas/bancos"))).GetProperty("bancos"), "descrip"));
        // Equal, not Contains: the inactive 6 cuotas plan must not appear.
        Assert.Equal("3 cuotas", Nombres((await Json(await _usuario.GetAsync("/api/ventas/planes-producto?producto=9501"))).GetProperty("planes"), "descrip"));
    }

    [Fact]
    public async Task Venta_con_descuentos_y_pago_parcial()
    {
        var antes = (await Json(await _usuario.GetAsync("/api/ventas/proximo-numero?nCom=1&letra=B"))).GetProperty("numero").GetInt32();
        var v = await Json(await _usuario.PostAsJsonAsync("/api/ventas/comprobante", Venta("C95")));
        // (2 × 100 − 10 % − 5) + 50, menos el 10 % del comprobante = 202,50 (157,50 al 21 % y 45 al 10,5 %); pagó 100.
        Assert.Equal("B", v.GetProperty("letra").GetString());
        Assert.Equal(202.5m, v.GetProperty("total").GetDecimal());
        Assert.Equal(102.5m, v.GetProperty("debe").GetDecimal());
        // The number read before the sale is the one the sale takes, and the next read moves up by
        // one.
        Assert.Equal($"0005-{antes:00000000}", v.GetProperty("numero").GetString());
        Assert.Equal(JsonValueKind.Null, v.GetProperty("cae").ValueKind);
        Assert.Equal(antes + 1, (await Json(await _usuario.GetAsync("/api/ventas/proximo-numero?nCom=1&letra=B"))).GetProperty("numero").GetInt32());
        // 10 in stock less the 2 sold.
        Assert.Equal(8m, _api.Sql("SELECT stock FROM stock WHERE producto = 9501 AND deposito = 1"));
        // 157,50 / 1,21 = 130,17 and 45 / 1,105 = 40,72 give net 170,89; VAT is the rest, 31,61.
        Assert.Equal("911|170.89|31.61", _api.Sql("SELECT CONCAT(f.usuario, '|', f.neto, '|', f.iva) FROM facturas f WHERE f.id = @p0", v.GetProperty("id").GetInt32()));

        // A sale without items is rejected.
        var vacia = await _usuario.PostAsJsonAsync("/api/ventas/comprobante", new { NCom = 1, IdCliente = "C95" });
        Assert.Equal(HttpStatusCode.BadRequest, vacia.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _usuario.PostAsJsonAsync("/api/ventas/comprobante", Venta("NADIE"))).StatusCode);
    }

    [Fact]
    public async Task Vendedor_vende_y_cobra_con_cheque()
    {
        // A seller's session ignores IdVendedor "OTRO" and records the sale under V95.
        var v = await Json(await _vendedor.PostAsJsonAsync("/api/ventas/comprobante", Venta("C95", vendedor: "OTRO")));
        Assert.Equal("V95", _api.Sql("SELECT vendedor FROM facturas WHERE id = @p0", v.GetProperty("id").GetInt32()));

        // A random talon keeps the cheque from matching one stored by an earlier run; Elemento 91
        // is the bank queried below.
        var talon = Guid.NewGuid().ToString("N")[..10];
        var cheque = new[] { new { MedioDePagoId = 91, Elemento = "91", Talon = talon, Monto = 300 } };
        // C96 is another seller's customer; the next request has no payments.
        Assert.Equal(HttpStatusCode.BadRequest, (await _vendedor.PostAsJsonAsync("/api/ventas/recibo", new { IdCliente = "C96", Pagos = cheque })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _vendedor.PostAsJsonAsync("/api/ventas/recibo", new { IdCliente = "C95" })).StatusCode);
        var r = await Json(await _vendedor.PostAsJsonAsync("/api/ventas/recibo", new { IdCliente = "C95", Pagos = cheque }));
        Assert.Equal(["8", "X", "300"], new[] { "nCom", "letra", "total" }.Select(k => r.GetProperty(k).ToString()));
        // Un recibo no es fiscal: su numeración es la de la letra X, pida la letra que pida.
        var proximo = await Json(await _vendedor.GetAsync("/api/ventas/proximo-numero?nCom=8&letra=A"));
        // The number looks like "0005-…", so [5..] drops the prefix before adding one.
        Assert.Equal(int.Parse(r.GetProperty("numero").GetString()![5..]) + 1, proximo.GetProperty("numero").GetInt32());

        var c = await Json(await _vendedor.GetAsync($"/api/ventas/cheque-disponible?bancoId=91&talon={talon}"));
        Assert.False(c.GetProperty("disponible").GetBoolean());
        // A used cheque reports its cash box and the receipt's id as the movement.
        Assert.Equal(["1", r.GetProperty("id").ToString()], new[] { "caja", "movimiento" }.Select(k => c.GetProperty(k).GetString()));
        Assert.True((await Json(await _vendedor.GetAsync("/api/ventas/cheque-disponible?bancoId=91&talon=otro" + talon))).GetProperty("disponible").GetBoolean());
        // Without bancoId the request is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await _vendedor.GetAsync("/api/ventas/cheque-disponible?talon=" + talon)).StatusCode);
    }
}
