/*
 * Checks the product catalog endpoint against a fixed set of seeded rows. The constructor deletes
 * and reinserts products 9001–9004 with everything the catalog joins: family, rubro, brands,
 * suppliers, prices, images, plans, scales, stock, a combo, promotions, videos, variants and
 * delivery methods. Catalogo fetches the list, keeps only those four codes and keys them by code.
 * The tests then assert computed prices, promo and joined strings, and how level, brand, supplier,
 * price list, session and the public-catalog switch change what is returned.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace ObvoDex.Tests;

/// <summary>
/// Sharing the "api" collection gives every class the same Api fixture, and xUnit does not run them
/// in parallel, which matters because they all rewrite the same tables and config_web.
/// </summary>
[Collection("api")]
public class CatalogoTests
{
    readonly Api _api;

    public CatalogoTests(Api api)
    {
        _api = api;
        // xUnit builds a new instance per test, so this runs before each test; deleting first lets
        // the inserts reuse fixed keys. 9003 is no_web, 9002 is sindescuentos, promo 903 ended
        // yesterday, and 901 covers rubro 91 but excludes 9002.
        api.Sql("""
            DELETE FROM productos WHERE codigo BETWEEN 9001 AND 9004;
            DELETE FROM partidas WHERE producto BETWEEN 9001 AND 9004;
            DELETE FROM prodimages_url WHERE producto = 9001;
            DELETE FROM finan_planes WHERE producto = 9001;
            DELETE FROM producto_escalas WHERE producto IN (9001, 9002);
            DELETE FROM stock WHERE producto = 9001;
            DELETE FROM combo_items WHERE combo = 9004;
            DELETE FROM promociones WHERE id BETWEEN 901 AND 904;
            DELETE FROM promociones_items WHERE promocion BETWEEN 901 AND 904;
            DELETE FROM prodvideos WHERE producto = 9001;
            DELETE FROM variantes_grupos WHERE id = 91;
            DELETE FROM variantes_grupos_atributos WHERE grupo = 91;
            DELETE FROM atributos WHERE id IN (91, 92);
            DELETE FROM variantes_productos WHERE grupo = 91;
            DELETE FROM producto_metodos_entrega WHERE producto = 9001;
            DELETE FROM rubros WHERE codigo = 91;
            DELETE FROM familias WHERE codigo = 91;
            DELETE FROM marcas WHERE id IN (91, 92);
            DELETE FROM proveedores WHERE codigo IN (91, 92);
            INSERT INTO familias (codigo, descrip) VALUES (91, 'Familia');
            INSERT INTO rubros (codigo, descrip, familia) VALUES (91, 'Rubro', 91);
            INSERT INTO marcas (id, descrip) VALUES (91, 'Marca A'), (92, 'Marca B');
            INSERT INTO proveedores (codigo, descrip) VALUES (91, 'Prov A'), (92, 'Prov B');
            INSERT INTO productos (codigo, descrip, rubro, marca, proveedoractivo, codbar, nivel, no_web, destacado, descrip_web) VALUES
                (9001, 'Remera uno', 91, 91, 91, '779', 1, 0, 0, NULL),
                (9002, 'Remera dos', 91, 92, 92, '', 2, 0, 1, 'Dos para la web'),
                (9003, 'Remera oculta', 91, 91, 91, '', 1, 1, 0, NULL),
                (9004, 'Combo remeras', 91, NULL, NULL, '', 1, 0, 0, NULL);
            INSERT INTO partidas (producto, lista0, lista1, costo, iva, impuestosmonto, cambio, sindescuentos) VALUES
                (9001, 100, 200, 60, 21, 10, 2, 0),
                (9002, 10, 10, 5, 0, 0, 1, 1),
                (9003, 10, 10, 5, 0, 0, 1, 0),
                (9004, 10, 10, 5, 0, 0, 1, 0);
            INSERT INTO prodimages_url (producto, imagen, orden) VALUES (9001, 'b.jpg', 2), (9001, 'a.jpg', 1), (9001, '  ', 3);
            INSERT INTO finan_planes (producto, descrip, activado, borrado) VALUES
                (9001, '3 cuotas', 1, 0), (9001, '6 cuotas', 0, 0), (9001, '12 cuotas', 1, 1);
            INSERT INTO producto_escalas (producto, lista, escalon, cantidad, descuento, precio_final) VALUES
                (9001, 0, 0, 2, 0, NULL), (9001, 0, 1, 10, 10, NULL), (9001, 0, 2, 20, 0, 131),
                (9001, 0, 3, 30, 0, 300), (9001, 1, 1, 5, 20, NULL),
                (9002, 0, 0, 5, 0, NULL), (9002, 0, 1, 10, 10, NULL);
            INSERT INTO stock (producto, deposito, stock) VALUES (9001, 1, 7), (9001, 2, 3);
            INSERT INTO combo_items (combo, producto, cantidad, orden) VALUES (9004, 9001, 2, 2), (9004, 9002, 1, 1);
            INSERT INTO promociones (id, tipo, prioridad, porcentaje, lleva, paga, activo, lista, desde, hasta, web_texto) VALUES
                (901, 'O', 1, 10, 0, 0, 1, -1, NULL, NULL, ''),
                (902, 'N', 1, 0, 3, 2, 1, 0, NULL, NULL, ''),
                (903, 'O', 0, 50, 0, 0, 1, -1, NULL, DATEADD(day, -1, GETDATE()), ''),
                (904, 'I', 0, 50, 0, 0, 1, -1, NULL, NULL, '');
            INSERT INTO promociones_items (promocion, nivel, codigo, excluye) VALUES
                (901, 'R', 91, 0), (901, 'P', 9002, 1), (902, 'P', 9002, 0), (903, 'P', 9002, 0), (904, 'T', 0, 0);
            INSERT INTO prodvideos (producto, video_id, orden) VALUES (9001, 'vid2', 2), (9001, 'vid1', 1);
            INSERT INTO atributos (id, descrip, unidad) VALUES (91, 'Talle', ''), (92, 'Color', NULL);
            INSERT INTO variantes_grupos (id, descrip, agrupado_web, escala_grupo) VALUES (91, 'Remera', 1, 1);
            INSERT INTO variantes_grupos_atributos (grupo, atributo, orden, antecede) VALUES (91, 92, 2, 'de'), (91, 91, 1, '');
            INSERT INTO variantes_productos (grupo, producto, atributo, valor) VALUES (91, 9001, 91, 'M'), (91, 9001, 92, 'Rojo');
            INSERT INTO producto_metodos_entrega (producto, metodo) VALUES (9001, 2), (9001, 1);
            """);
    }

    /// <summary>
    /// Other rows in the shared database are filtered out so assertions see only 9001–9004;
    /// ToDictionary throws if the endpoint returns a code twice.
    /// </summary>
    async Task<Dictionary<int, JsonElement>> Catalogo(string consulta, string? token = null)
    {
        var r = await _api.Cliente(token).GetAsync("/api/productos" + consulta);
        var texto = await r.Content.ReadAsStringAsync();
        // The response body is the assertion message, so a server error shows its text in the
        // failure.
        Assert.True(r.IsSuccessStatusCode, texto);
        return JsonDocument.Parse(texto).RootElement.EnumerateArray()
            .Where(p => p.GetProperty("codigo").GetInt32() is >= 9001 and <= 9004)
            .ToDictionary(p => p.GetProperty("codigo").GetInt32());
    }

    /// <summary>
    /// Reads a JSON array of strings into an array, in the order the API sent it.
    /// </summary>
    static string[] Lista(JsonElement p, string campo) => p.GetProperty(campo).EnumerateArray().Select(x => x.GetString()!).ToArray();

    [Fact]
    public async Task Catalogo_con_precios_y_todos_los_pases()
    {
        // nivel=2 includes level 1 and 2 products (the default is only level 1); deposito=2
        // selects which stock row is reported.
        var c = await Catalogo("?nivel=2&deposito=2");
        Assert.Equal([9001, 9002, 9004], c.Keys.Order());
        var p = c[9001];
        // (100 × 1,21 + 10) × 2 = 262, con la promo de 10 % del rubro.
        Assert.Equal(262m, p.GetProperty("precio_lista").GetDecimal());
        // Promo 901 for rubro 91 takes 10 %: 262 × 0,9 = 235,8.
        Assert.Equal(235.8m, p.GetProperty("precio").GetDecimal());
        // Only the prefix is checked, so later fields of the promo string can change without
        // breaking this.
        Assert.StartsWith("O||-10%||||1||1||", p.GetProperty("promo").GetString());
        // imagen is the lowest orden ("a.jpg"), and cuotas keeps only the plan that is active and
        // not deleted.
        Assert.Equal(["Rubro", "Familia", "Marca A", "Prov A", "779", "a.jpg", "3 cuotas"],
            new[] { "rubro", "familia", "marca", "proveedor", "codbar", "imagen", "cuotas" }.Select(k => p.GetProperty(k).GetString()));
        // Sorted by orden, and the blank '  ' image is dropped.
        Assert.Equal(["a.jpg", "b.jpg"], Lista(p, "imagenes"));
        // Stock of deposit 2 only (3), not the sum with deposit 1 (7).
        Assert.Equal(3m, p.GetProperty("stock").GetDecimal());
        // The minimum is the quantity of escalon 0 of list 0.
        Assert.Equal(2m, p.GetProperty("minimo").GetDecimal());
        // Escalon 1 gives 10 units at 10 %; escalon 2 gives 20 units at final price 131, shown as
        // 50 % because 131 is half of 262. Escalon 3 (300, above the list price) and list 1's
        // escalon are absent.
        Assert.Equal("10.00:10.000000||20.00:50.000000:131.00", p.GetProperty("escalas").GetString());
        Assert.Equal(21m, p.GetProperty("iva").GetDecimal());
        Assert.Equal(["vid1", "vid2"], Lista(p, "videos"));
        // Attributes follow orden (Talle 1, Color 2); each is descrip~unidad~antecede, and both ''
        // and NULL unidad come out empty.
        Assert.Equal(["Remera", "Talle~~||Color~~de", "M||Rojo"],
            new[] { "variante_nombre", "variante_atributos", "variante_valores" }.Select(k => p.GetProperty(k).GetString()));
        Assert.Equal(91, p.GetProperty("variante_grupo").GetInt32());
        Assert.Equal(91, p.GetProperty("escala_grupo").GetInt32());
        // Ordered ascending although inserted as 2, 1.
        Assert.Equal("1||2", p.GetProperty("entregas").GetString());
        Assert.False(p.GetProperty("destacado").GetBoolean());
        // A NULL descrip_web omits the property, while a product with no stock rows still gets
        // "stock": null.
        Assert.False(p.TryGetProperty("descrip_web", out _));

        var dos = c[9002];
        // Sin descuentos: no hay escalones pero el mínimo queda; excluido de la promo del rubro; 3x2 propio.
        Assert.Equal("", dos.GetProperty("escalas").GetString());
        Assert.Equal(5m, dos.GetProperty("minimo").GetDecimal());
        // 10 × (1 + 0) + 0, times cambio 1, stays 10: 9002 is excluded from 901 and 903 has
        // expired.
        Assert.Equal(10m, dos.GetProperty("precio").GetDecimal());
        Assert.Equal("N||3x2||||1||1||3.00||2.00", dos.GetProperty("promo").GetString());
        Assert.True(dos.GetProperty("destacado").GetBoolean());
        Assert.Equal("Dos para la web", dos.GetProperty("descrip_web").GetString());
        Assert.Equal(JsonValueKind.Null, dos.GetProperty("stock").ValueKind);
        // Combo items follow orden, so 9002 (orden 1) comes before 9001 (orden 2), each as
        // code:quantity.
        Assert.Equal("9002:1.00||9001:2.00", c[9004].GetProperty("combo").GetString());
    }

    [Fact]
    public async Task La_lista_elige_la_columna_de_precio()
    {
        // lista1: (200 × 1,21 + 10) × 2 = 504.
        Assert.Equal(504m, (await Catalogo("?lista=1"))[9001].GetProperty("precio_lista").GetDecimal());
        // The scales also switch to list 1: only its escalon of 5 units at 20 %.
        Assert.Equal("5.00:20.000000", (await Catalogo("?lista=1"))[9001].GetProperty("escalas").GetString());
        // -1 es el costo: (60 × 1,21 + 10) × 2.
        Assert.Equal(165.2m, (await Catalogo("?lista=-1"))[9001].GetProperty("precio_lista").GetDecimal());
        // Out-of-range lists (150, −5) fall back to list 0, giving 262.
        Assert.Equal(262m, (await Catalogo("?lista=150"))[9001].GetProperty("precio_lista").GetDecimal());
        Assert.Equal(262m, (await Catalogo("?lista=-5"))[9001].GetProperty("precio_lista").GetDecimal());
    }

    [Fact]
    public async Task Filtros_de_nivel_marca_proveedor_y_todos()
    {
        // With no query, only level 1 products appear (9001, 9004); 9003 is no_web.
        Assert.Equal([9001, 9004], (await Catalogo("")).Keys.Order());
        Assert.Equal([9002], (await Catalogo("?nivel=2&marca=92")).Keys);
        Assert.Equal([9001], (await Catalogo("?proveedor=91")).Keys);
        Assert.DoesNotContain(9003, (await Catalogo("?todos=1")).Keys);
        Assert.DoesNotContain(9003, (await Catalogo("?todos=1", _api.Sesion("cliente", "C1"))).Keys);
        Assert.Contains(9003, (await Catalogo("?todos=si", _api.Sesion("usuario", "1"))).Keys);
        Assert.Contains(9003, (await Catalogo("?todos=true", _api.Sesion("vendedor", "V1"))).Keys);
    }

    [Fact]
    public async Task Catalogo_cerrado_pide_sesion()
    {
        // With the catalog closed, an anonymous request gets 403 while a cliente session still
        // reads it.
        _api.Sql("UPDATE config_web SET catalogo_publico = 0");
        try
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await _api.Cliente().GetAsync("/api/productos")).StatusCode);
            Assert.Contains(9001, (await Catalogo("", _api.Sesion("cliente", "C1"))).Keys);
        }
        finally { _api.Sql("UPDATE config_web SET catalogo_publico = 1"); }
    }
}
