/*
 * Tests the data the API returns to print a sale and to list items across several documents, using
 * sales seeded from VentasTests.Sembrar. Vender issues the standard sale as user 911. The tests
 * check header, company, items, payments, totals by tax rate and account rows, the error cases,
 * and that a vendedor only reaches documents of customers assigned to them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static ObvoDex.Tests.VentasTests;

namespace ObvoDex.Tests;

[Collection("api")]
public class ImpresionTests
{
    readonly HttpClient _usuario, _vendedor;

    public ImpresionTests(Api api)
    {
        Sembrar(api);
        _usuario = api.Cliente(api.Sesion("usuario", "911"));
        _vendedor = api.Cliente(api.Sesion("vendedor", "V95"));
    }

    async Task<int> Vender(string cliente = "C95")
        => (await Json(await _usuario.PostAsJsonAsync("/api/ventas/comprobante", Venta(cliente)))).GetProperty("id").GetInt32();

    /// <summary>
    /// Pulls one decimal field out of each element of a JSON array.
    /// </summary>
    static decimal[] Decimales(JsonElement lista, string campo) => lista.EnumerateArray().Select(x => x.GetProperty(campo).GetDecimal()).ToArray();

    [Fact]
    public async Task Datos_para_imprimir_un_comprobante()
    {
        await Vender();
        var id = await Vender();
        // listas=true adds list prices to items; cuenta asks for the account rows shown at the
        // end.
        var r = await Json(await _usuario.GetAsync($"/api/ventas/impresion?nCom=1&id={id}&cuenta=2&listas=true"));
        var e = r.GetProperty("encabezado");
        Assert.Equal(["Factura", "B", "C95", "Consumidor"], new[] { "tipo", "letra", "cliente", "nombre" }.Select(k => e.GetProperty(k).GetString()));
        Assert.Equal("Telsalix", r.GetProperty("empresa").GetProperty("nombre").GetString());
        // 2 × 100 − 10 % − 5 = 175, plus 50 for the second item, before the document's 10 %
        // discount.
        Assert.Equal([175m, 50m], Decimales(r.GetProperty("items"), "importe"));
        Assert.True(r.GetProperty("items")[0].TryGetProperty("precio_lista", out _));
        Assert.Equal([100m], Decimales(r.GetProperty("pagos"), "monto"));
        var t = r.GetProperty("totales");
        // 175 and 50 less 10 % give 157,50 at 21 % and 45 at 10,5 %; net 130,17 + 40,72 = 170,89,
        // VAT 202,50 − 170,89 = 31,61, owed 202,50 − 100.
        Assert.Equal([202.5m, 170.89m, 31.61m, 102.5m], new[] { "total", "neto", "iva", "debe" }.Select(k => t.GetProperty(k).GetDecimal()));
        // Rates come in ascending order.
        Assert.Equal([10.5m, 21m], Decimales(t.GetProperty("tasas"), "tasa"));
        Assert.Equal(2, r.GetProperty("cuenta").GetProperty("movimientos").GetArrayLength());

        // Without nCom the request is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await _usuario.GetAsync($"/api/ventas/impresion?id={id}")).StatusCode);
        var nada = await _usuario.GetAsync("/api/ventas/impresion?nCom=1&id=999999");
        Assert.Equal(HttpStatusCode.BadRequest, nada.StatusCode);
        Assert.Equal("El comprobante no existe.", (await Json(nada)).GetProperty("error").GetString());

        // Un vendedor imprime los de sus clientes, no los de otro (C96).
        Assert.Equal(HttpStatusCode.OK, (await _vendedor.GetAsync($"/api/ventas/impresion?nCom=1&id={id}")).StatusCode);
        // C96 is assigned to seller OTRO, not V95.
        var ajeno = await _vendedor.GetAsync($"/api/ventas/impresion?nCom=1&id={await Vender("C96")}");
        Assert.Equal("Este cliente no está asignado a tu usuario.", (await Json(ajeno)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Items_de_varios_comprobantes()
    {
        int a = await Vender(), b = await Vender();
        var r = await Json(await _usuario.PostAsJsonAsync("/api/ventas/items-varios",
            new { Comprobantes = new[] { new { NCom = 1, Id = a }, new { NCom = 1, Id = b }, new { NCom = 3, Id = a } } }));
        // The nCom 3 entry matches nothing; each sale has two items, returned in the order
        // requested.
        Assert.Equal([a, a, b, b], r.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetInt32()));
        // An empty list returns no items, not an error.
        Assert.Equal(0, (await Json(await _usuario.PostAsJsonAsync("/api/ventas/items-varios", new { Comprobantes = Array.Empty<object>() }))).GetProperty("items").GetArrayLength());
        var c = await Vender("C96");
        var delVendedor = await Json(await _vendedor.PostAsJsonAsync("/api/ventas/items-varios",
            new { Comprobantes = new[] { new { NCom = 1, Id = a }, new { NCom = 1, Id = c } } }));
        // Items of another seller's customer are silently dropped rather than failing the request.
        Assert.Equal([a, a], delVendedor.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetInt32()));
    }
}
