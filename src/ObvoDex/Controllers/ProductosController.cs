using ObvoDex.Models;
using WellaVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace ObvoDex.Controllers;

// Catalogo de productos que leen la web y la app.

[ApiController]
[Route("api/productos")]
public class ProductosController : ControllerBase
{
    private readonly IConfiguration _cfg;
    private readonly SesionesService _sesiones;

    public ProductosController(IConfiguration cfg, SesionesService sesiones)
    {
        _cfg = cfg;
        _sesiones = sesiones;
    }

    // El catalogo puede ser de acceso publico (anonimo por apikey) o exigir
    // una sesion web. El negocio lo controla desde la grilla WebPedidos de
    // Telsalix (config_web.catalogo_publico); mientras sea publico, el alta
    // de sesion queda opcional.
    [Publico]
    [HttpGet]
    public async Task<IActionResult> Get(
        [FromQuery] int lista = 0,
        [FromQuery] int nivel = 1,
        [FromQuery] int? deposito = null,
        [FromQuery] int? marca = null,
        [FromQuery] int? proveedor = null,
        [FromQuery] string? todos = null)
    {
        // Only "1", "true" or "si" count as a request for the full catalogue, with the last two
        // matched in any letter case. Null, empty or any other value leaves pideTodos false.
        var pideTodos = todos != null &&
            (todos == "1" || todos.Equals("true", StringComparison.OrdinalIgnoreCase)
                          || todos.Equals("si", StringComparison.OrdinalIgnoreCase));

        // Catalogo cerrado: solo entra quien tiene sesion web.
        if (!await CatalogoPublicoAsync())
        {
            var conSesion = false;
            // Any exception while reading or validating the token counts as no session, so a
            // closed catalogue answers 403 rather than 500.
            try { conSesion = _sesiones.Validar(SesionesService.TokenDelPedido(Request)) != null; }
            catch { conSesion = false; }
            if (!conSesion)
                return StatusCode(403, new { ok = false, error = "El catálogo no es público. Ingresá con tu usuario." });
        }

        try
        {
            // Only errors thrown past this point become a 500 carrying the exception message. The
            // access check above never reaches this catch.
            return await GetInterno(lista, nivel, deposito, marca, proveedor, pideTodos);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { ok = false, error = "Productos: " + ex.Message });
        }
    }

    // Lee config_web.catalogo_publico. Columna nueva, administrada desde la
    // grilla WebPedidos de Telsalix: el beckend nunca la crea. Si la columna
    // aun no existe o no se puede leer, el catalogo queda publico (retrocompat).
    private async Task<bool> CatalogoPublicoAsync()
    {
        try
        {
            var connStr = _cfg.GetConnectionString("TelsalixDb");
            using var cn = new SqlConnection(connStr);
            await cn.OpenAsync();
            // The read goes through EXEC so that the catalogo_publico column name is compiled only
            // after COL_LENGTH has confirmed it exists. Written inline, the batch would fail to
            // compile on databases that lack the column.
            using var cmd = new SqlCommand(@"
                IF COL_LENGTH('config_web', 'catalogo_publico') IS NULL
                    SELECT CAST(1 AS int)
                ELSE
                    EXEC('SELECT TOP 1 ISNULL(CAST(catalogo_publico AS int), 1) FROM config_web')", cn);
            var v = await cmd.ExecuteScalarAsync();
            // Only an explicit 0 closes the catalogue. No row in config_web, a NULL, or any
            // nonzero value leaves it public.
            return v == null || v == DBNull.Value || Convert.ToInt32(v) != 0;
        }
        catch { return true; }
    }

    private async Task<IActionResult> GetInterno(int lista, int nivel, int? deposito, int? marca, int? proveedor, bool todos)
    {
        // Si se pide el catalogo completo, solo una sesion de usuario o de
        // vendedor ve tambien los productos marcados como no web. El token
        // llega en "Authorization: Bearer" (ver SesionesService.TokenDelPedido).
        var miraTodo = false;
        if (todos)
        {
            try
            {
                var s = _sesiones.Validar(SesionesService.TokenDelPedido(Request));
                miraTodo = s != null && (s.Tipo == "usuario" || s.Tipo == "vendedor");
            }
            catch { miraTodo = false; }
        }

        var connStr = _cfg.GetConnectionString("TelsalixDb");
        var productos = new List<ProductoDto>();
        if (string.IsNullOrEmpty(connStr))
            return StatusCode(500, "ConnectionString Telsalix no encontrada");

        using var cn = new SqlConnection(connStr);
        await cn.OpenAsync();

        // El nombre de la columna de precio se arma con el numero de lista:
        // fuera de rango se usa la lista 0 (-1 es el costo).
        if (lista < 0 && lista != -1 || lista > 99)
            lista = 0;

        // The if above has && binding tighter than ||, so -1 stays while -5 or 100 become 0. This
        // name goes into the SQL as text rather than as a parameter, so it can only be "costo" or
        // "lista0" to "lista99".
        var lista_precio = lista == -1 ? "costo" : "lista" + lista;

        // producto_escalas.precio_final es una columna nueva: si todavia no
        // existe en la base, los tramos se leen solo como porcentaje de descuento.
        bool tieneFinal;
        using (var chk = new SqlCommand("SELECT COL_LENGTH('producto_escalas', 'precio_final')", cn))
        {
            var v = await chk.ExecuteScalarAsync();
            // COL_LENGTH returns NULL when the column does not exist.
            tieneFinal = v != null && v != DBNull.Value;
        }

        // Un tramo con precio final "fijo" llega aca ya convertido a porcentaje
        // de descuento contra el precio de la lista que se esta mostrando.
        //
        // Si da cero o NEGATIVO, el tramo no se manda: la lista de precios quedo
        // por debajo del precio fijo y ahi es ella la que trae el precio bueno.
        string pctEscala = tieneFinal
            ? "CASE WHEN ISNULL(e.precio_final, 0) > 0\n                      THEN (1 - CAST(e.precio_final AS float) / NULLIF(CAST(\n                             ( ( ISNULL(pp." + lista_precio + ", 0) * (1 + pp.iva / 100.0) )\n                               + ISNULL(pp.impuestosmonto, 0) ) * pp.cambio\n                           AS float), 0)) * 100\n                      ELSE CAST(e.descuento AS float) END"
            : "CAST(e.descuento AS float)";
        // pctEscala turns a fixed final price into a percentage off the displayed list price,
        // including taxes. With a list price of 1000 and precio_final 880, that is (1 - 880/1000)
        // * 100 = 12. A zero base goes through NULLIF to a NULL pct, and that tramo is dropped.
        // When precio_final is set, the suffix adds it as a third field, giving for example
        // "10.00:12.000000:880.00" instead of "10.00:12.000000".
        string sufijoEscala = tieneFinal
            ? "CASE WHEN ISNULL(e.precio_final, 0) > 0 THEN CONCAT(':', CONVERT(varchar(20), CAST(e.precio_final AS decimal(15,2)))) ELSE '' END"
            : "''";

        // Only lista_precio, pctEscala and sufijoEscala are spliced into this text. Every filter
        // value goes in as a parameter. The price is (list * (1 + iva/100) + impuestosmonto) *
        // cambio. With list 100, iva 21, impuestosmonto 5 and cambio 1, that gives 126. The INNER
        // JOIN with partidas drops products that have no partidas row. A product with several
        // partidas rows comes out more than once. The escalas string is "cantidad:pct" per tramo,
        // joined with '||' and ordered by cantidad. Tramos that fail the CASE become NULL, and
        // STRING_AGG skips them.
        var sql = $@"
        SELECT
        p.codigo,
        p.descrip,
        r.descrip AS rubro,
        f.descrip AS familia,
        mk.descrip AS marca,
        pv.descrip AS proveedor,
        ISNULL(pi.imagenes, '') AS imagenes,
        (
        ( ISNULL(pa.{lista_precio}, 0) * (1 + pa.iva / 100.0) )
        + ISNULL(pa.impuestosmonto, 0)
        ) * pa.cambio AS precio,
        fp.cuotas AS cuotas,
        p.codbar AS codbar,
        st.stock AS stock,
        ISNULL(es.minimo, 0) AS minimo,
        -- partidas.sindescuentos = 1 significa que ese producto no admite
        -- ningun descuento: se le mandan los escalones vacios para que la web
        -- no muestre ni aplique ninguno. Mismo criterio que CalculaLin en VB6.
        --
        -- El minimo NO se toca. Que un producto no admita descuentos no es lo
        -- mismo que se pueda comprar de a uno: son dos cosas distintas.
        --
        -- OJO: nada de comillas dobles en estos comentarios. Estan adentro de
        -- un verbatim string de C#, donde una comilla suelta cierra el string.
        CASE WHEN ISNULL(pa.sindescuentos, 0) = 0
             THEN ISNULL(es.escalas, '')
             ELSE '' END AS escalas,
        CAST(ISNULL(pa.iva, 21) AS decimal(9,2)) AS iva
        FROM productos p
        INNER JOIN partidas pa ON pa.producto = p.codigo
        LEFT JOIN rubros r ON r.codigo = p.rubro
        LEFT JOIN familias f ON f.codigo = r.familia
        LEFT JOIN marcas mk ON mk.id = p.marca
        LEFT JOIN proveedores pv ON pv.codigo = p.proveedoractivo
        -- Las hasta 6 fotos del producto en una sola celda, unidas con '||'
        -- y ordenadas por prodimages_url.orden. Antes esto era un LEFT JOIN
        -- directo con un AND pi.orden = 0, que devolvia solo la principal y
        -- dejaba escondidas las otras cinco (que ya estaban en la tabla y ya
        -- estaban subidas al hosting).
        -- Mismo patron que el STRING_AGG de finan_planes de mas abajo, y
        -- calcado en WebCatalogo_Generar del agente VB6: si se cambia una,
        -- hay que cambiar la otra.
        LEFT JOIN (
            SELECT producto,
                   STRING_AGG(RTRIM(imagen), '||')
                     WITHIN GROUP (ORDER BY orden) AS imagenes
            FROM prodimages_url
            WHERE imagen IS NOT NULL AND LEN(RTRIM(imagen)) > 0
            GROUP BY producto
        ) pi ON pi.producto = p.codigo
        LEFT JOIN (
            SELECT producto, STRING_AGG(descrip, '||') AS cuotas
            FROM finan_planes
            WHERE activado = 1 AND ISNULL(borrado, 0) = 0
            GROUP BY producto
        ) fp ON fp.producto = p.codigo
        -- Cantidad minima y descuentos por cantidad de ESTA lista.
        -- El escalon 0 es el minimo; del 1 en adelante son los tramos de
        -- descuento, que vienen juntos en un solo string igual que las
        -- cuotas de mas arriba. Se hace con un derived table y no con
        -- subconsultas por producto porque producto_escalas tiene una fila
        -- por cosa configurada y nada mas: aunque haya 30.000 articulos, si
        -- solo 200 tienen minimo la tabla tiene 200 filas.
        --
        -- OJO: esto replica lo que hace EscalaMinimo/EscalaDescuento en
        -- mod_escalas.bas del VB6. Si cambia el criterio de uno hay que
        -- cambiar el otro, o el precio de la web y el de la factura dejan
        -- de coincidir.
        --
        -- Un tramo de precio final llega ya convertido a % (ver pctEscala en
        -- el C# de arriba). Si da cero o negativo -la lista quedo por debajo
        -- del precio fijo- el tramo no se manda: rige el precio de lista.
        LEFT JOIN (
            SELECT e.producto,
                   MAX(CASE WHEN e.escalon = 0 THEN e.cantidad END) AS minimo,
                   STRING_AGG(
                       CASE WHEN e.escalon > 0 AND e.cantidad > 0
                                 AND x.pct > 0 AND x.pct < 100
                            THEN CONCAT(
                                   CONVERT(varchar(20), CAST(e.cantidad AS decimal(15,2))),
                                   ':',
                                   CONVERT(varchar(20), CAST(
                                     CASE WHEN x.pct > 0 AND x.pct < 100 THEN x.pct ELSE 0 END
                                     AS decimal(12,6))),
                                   {sufijoEscala}
                                 )
                       END, '||')
                     WITHIN GROUP (ORDER BY e.cantidad) AS escalas
            FROM producto_escalas e
            LEFT JOIN partidas pp ON pp.producto = e.producto
            CROSS APPLY (SELECT {pctEscala} AS pct) x
            WHERE e.lista = @listaEscalas
            GROUP BY e.producto
        ) es ON es.producto = p.codigo
        LEFT JOIN stock st ON st.producto = p.codigo
                       AND st.deposito = @deposito
        WHERE (@todos = 1 OR ISNULL(p.no_web,0) = 0)
        AND (p.ocultoenventas IS NULL OR p.ocultoenventas = 0)
        AND (p.oculto IS NULL OR p.oculto = 0)
        AND LEN(RTRIM(p.descrip)) > 2
        AND ISNULL(p.nivel, 1) <= @nivel
        AND (@marca IS NULL OR p.marca = @marca)
        AND (@proveedor IS NULL OR p.proveedoractivo = @proveedor)
        ORDER BY p.descrip";

        using var cmd = new SqlCommand(sql, cn);

        cmd.Parameters.AddWithValue("@nivel", nivel);
        cmd.Parameters.AddWithValue("@todos", miraTodo ? 1 : 0);
        // Los escalones de cantidad con descuento viven en producto_escalas de
        // la misma lista de precios que se esta mostrando.
        cmd.Parameters.AddWithValue("@listaEscalas", lista);
        // A null filter becomes DBNull, so its "@x IS NULL OR" branch disables it. A null deposito
        // matches no stock row, so stock comes back null.
        cmd.Parameters.AddWithValue("@deposito",  (object?)deposito  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@marca",     (object?)marca     ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@proveedor", (object?)proveedor ?? DBNull.Value);

        using (var rd = await cmd.ExecuteReaderAsync())
        {
            while (await rd.ReadAsync())
            {
                // These ordinals follow the column order of the SELECT above. Moving a column
                // there means changing the index here.
                var rubro     = rd.IsDBNull(2)  ? "" : rd.GetString(2);
                var familia   = rd.IsDBNull(3)  ? "" : rd.GetString(3);
                var marcaDesc = rd.IsDBNull(4)  ? "" : rd.GetString(4);
                var provDesc  = rd.IsDBNull(5)  ? "" : rd.GetString(5);
                var cuotas    = rd.IsDBNull(8)  ? "" : rd.GetString(8);
                var codbar    = rd.IsDBNull(9)  ? "" : rd.GetString(9);
                var stockV    = rd.IsDBNull(10) ? (decimal?)null : rd.GetDecimal(10);
                var minimo    = rd.IsDBNull(11) ? 0m : rd.GetDecimal(11);
                var escalas   = rd.IsDBNull(12) ? "" : rd.GetString(12);
                // The 21 fallback matches the ISNULL(pa.iva, 21) in the SQL.
                var iva       = rd.IsDBNull(13) ? 21m : rd.GetDecimal(13);
                var imagenes  = rd.IsDBNull(6) ? "" : rd.GetString(6);
                // Image paths come joined with '||'. Empty pieces are dropped, and the first
                // remaining one becomes the main image.
                var listaImagenes = imagenes.Split("||", StringSplitOptions.RemoveEmptyEntries)
                                            .Select(s => s.Trim())
                                            .Where(s => s.Length > 0)
                                            .ToList();

                productos.Add(new ProductoDto
                {
                    codigo    = rd.GetInt32(0),
                    descrip   = rd.GetString(1),
                    rubro     = rubro,
                    familia   = familia,
                    marca     = marcaDesc,
                    proveedor = provDesc,
                    imagen    = listaImagenes.Count > 0 ? listaImagenes[0] : "",
                    imagenes  = listaImagenes,
                    precio    = rd.GetDecimal(7),
                    cuotas    = cuotas,
                    codbar    = codbar,
                    stock     = stockV,
                    minimo    = minimo,
                    escalas   = escalas,
                    iva       = iva
                });
            }
        }

        // Destacados, combos, promos, videos, variantes y demas: pases extra
        // contra la misma conexion, identificando cada producto por codigo.
        await CargarExtrasAsync(cn, lista, productos);

        return Ok(productos);
    }

    // Pases extra sobre el catalogo ya leido: destacados, combos, promos,
    // videos, grupos de variantes, grupo de escalado, descripcion web y
    // metodos de entrega. rows se completa codigo por codigo.
    private static async Task CargarExtrasAsync(SqlConnection cn, int lista, List<ProductoDto> rows)
    {
        // An empty catalogue skips every extra query.
        if (rows.Count == 0) return;

        // A codigo can repeat in rows, one per partidas row, so each key holds every row for that
        // code and each pass updates all of them.
        var porCodigo = rows.GroupBy(r => r.codigo)
                            .ToDictionary(g => g.Key, g => g.ToList());

        // Destacados, combos, promos y videos van en un mismo bloque: si una de
        // estas consultas falla (tabla o columna que todavia no existe) se
        // saltean las que siguen y el catalogo igual tiene que llegar.
        try
        {
            // Un producto destacado lleva la estrellita en la app y en la web.
            {
                // This block shares one try with combos, promos and videos. If any query in it
                // fails, the ones after it inside the block are skipped.
                var sql = "SELECT codigo FROM productos WHERE ISNULL(destacado, 0) = 1";
                using var vcmd = new SqlCommand(sql, cn);
                using var vrd = await vcmd.ExecuteReaderAsync();
                while (await vrd.ReadAsync())
                {
                    int codigo = vrd.GetInt32(0);
                    if (!porCodigo.TryGetValue(codigo, out var delCodigo)) continue;
                    foreach (var p in delCodigo) p.destacado = true;
                }
            }

            // Receta de cada combo: producto:cantidad de sus componentes,
            // unidos con '||' en el orden de combo_items.
            {
                // The receta is "producto:cantidad" per component, for example "15:2.00||22:1.00".
                // Components with cantidad 0 or less are left out.
                var sql = """
                    SELECT ci.combo,
                           STRING_AGG(
                               CONCAT(CONVERT(varchar(20), ci.producto),
                                      ':',
                                      CONVERT(varchar(20), CAST(ci.cantidad AS decimal(15,2)))),
                               '||')
                             WITHIN GROUP (ORDER BY ci.orden) AS receta
                    FROM combo_items ci
                    WHERE ci.cantidad > 0
                    GROUP BY ci.combo
                    """;
                using var vcmd = new SqlCommand(sql, cn);
                using var vrd = await vcmd.ExecuteReaderAsync();
                while (await vrd.ReadAsync())
                {
                    int codigo = vrd.GetInt32(0);
                    if (!porCodigo.TryGetValue(codigo, out var delCodigo)) continue;
                    var receta = vrd.IsDBNull(1) ? "" : vrd.GetString(1);
                    foreach (var p in delCodigo) p.combo = receta;
                }
            }

            // Promos puntuales (lleva/paga, % off) que aplican a los productos
            // listados: la cruz de productos / rubro / familia / marca / todo con
            // la vigencia y lista de la promo. Promociones internas (tipo 'I')
            // nunca se mandan.
            {
                // alcance expands each promo item by level: P product, R rubro, F familia, M
                // marca, T every product. An excluye = 1 row for the same promo and product
                // cancels it. lista -1 means the promo applies to every list. Only tipo 'O' and
                // 'N' are read. rn = 1 keeps at most one promo per product and tipo: the lowest
                // prioridad wins, and id breaks ties.
                var sql = @"
                ;WITH alcance AS (
                    SELECT pit.promocion, pit.excluye, p.codigo AS producto
                    FROM promociones_items pit
                    INNER JOIN productos p ON p.codigo = pit.codigo
                    WHERE pit.nivel = 'P'
                    UNION ALL
                    SELECT pit.promocion, pit.excluye, p.codigo
                    FROM promociones_items pit
                    INNER JOIN productos p ON p.rubro = pit.codigo
                    WHERE pit.nivel = 'R'
                    UNION ALL
                    SELECT pit.promocion, pit.excluye, p.codigo
                    FROM promociones_items pit
                    INNER JOIN rubros r ON r.familia = pit.codigo
                    INNER JOIN productos p ON p.rubro = r.codigo
                    WHERE pit.nivel = 'F'
                    UNION ALL
                    SELECT pit.promocion, pit.excluye, p.codigo
                    FROM promociones_items pit
                    INNER JOIN productos p ON p.marca = pit.codigo
                    WHERE pit.nivel = 'M'
                    UNION ALL
                    SELECT pit.promocion, pit.excluye, p.codigo
                    FROM promociones_items pit
                    CROSS JOIN productos p
                    WHERE pit.nivel = 'T'
                ),
                vigentes AS (
                    SELECT pm.id, pm.tipo, pm.prioridad,
                           ISNULL(pm.porcentaje, 0) AS porcentaje,
                           ISNULL(pm.lleva, 0) AS lleva,
                           ISNULL(pm.paga, 0) AS paga,
                           ISNULL(pm.acumula_auto, 1) AS acumula_auto,
                           ISNULL(pm.acumula_manual, 1) AS acumula_manual,
                           ISNULL(pm.web_texto, '') AS web_texto,
                           ISNULL(pm.web_color, '') AS web_color
                    FROM promociones pm
                    WHERE ISNULL(pm.activo, 0) = 1
                      AND (pm.lista = -1 OR pm.lista = @lista)
                      AND (pm.desde IS NULL OR pm.desde <= GETDATE())
                      AND (pm.hasta IS NULL OR pm.hasta >= GETDATE())
                      AND pm.tipo IN ('O', 'N')
                ),
                aplica AS (
                    SELECT DISTINCT a.producto, v.id, v.tipo, v.prioridad,
                           v.porcentaje, v.lleva, v.paga,
                           v.acumula_auto, v.acumula_manual,
                           v.web_texto, v.web_color
                    FROM alcance a
                    INNER JOIN vigentes v ON v.id = a.promocion
                    WHERE a.excluye = 0
                      AND NOT EXISTS (
                            SELECT 1 FROM alcance x
                            WHERE x.promocion = a.promocion
                              AND x.producto = a.producto
                              AND x.excluye = 1)
                ),
                rankeadas AS (
                    SELECT *,
                           ROW_NUMBER() OVER (
                               PARTITION BY producto, tipo
                               ORDER BY prioridad, id) AS rn
                    FROM aplica
                )
                SELECT producto, tipo, porcentaje, lleva, paga,
                       acumula_auto, acumula_manual, web_texto, web_color
                FROM rankeadas
                WHERE rn = 1";
                using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@lista", lista);
                using var rd = await cmd.ExecuteReaderAsync();
                while (await rd.ReadAsync())
                {
                    int codigo = rd.GetInt32(0);
                    if (!porCodigo.TryGetValue(codigo, out var delCodigo)) continue;

                    // tipo is trimmed and upper-cased before being compared with "O".
                    var tipo = (rd.IsDBNull(1) ? "" : rd.GetString(1)).Trim().ToUpperInvariant();
                    decimal porcentaje = rd.GetDecimal(2), lleva = rd.GetDecimal(3), paga = rd.GetDecimal(4);
                    bool autoAcum = rd.GetBoolean(5), manAcum = rd.GetBoolean(6);
                    var texto = (rd.IsDBNull(7) ? "" : rd.GetString(7)).Trim();
                    var color = (rd.IsDBNull(8) ? "" : rd.GetString(8)).Trim();

                    foreach (var p in delCodigo)
                    {
                        // For 'O', precio_lista keeps the price before the promo. With 250 at 20%,
                        // precio becomes 200.00 and the default text is "-20%".
                        if (tipo == "O")
                        {
                            // A percentage outside the open range 0 to 100 is skipped for this
                            // product. Its price stays untouched and no promo is attached.
                            if (porcentaje <= 0 || porcentaje >= 100) continue;
                            p.precio_lista = p.precio;
                            p.precio = Math.Round(p.precio * (100 - porcentaje) / 100, 2);
                            if (texto.Length == 0)
                                texto = "-" + decimal.Round(porcentaje, 0).ToString("0") + "%";
                        }
                        else
                        {
                            // Any tipo other than 'O' is treated as lleva/paga. It needs 0 < paga
                            // < lleva, for example 3x2.
                            if (lleva <= 0 || paga <= 0 || paga >= lleva) continue;
                            if (texto.Length == 0)
                                texto = decimal.Round(lleva, 0).ToString("0") + "x" + decimal.Round(paga, 0).ToString("0");
                        }

                        // Formato de cada promo:
                        //   tipo || texto || color || aacum || macum || lleva || paga
                        var compl = string.Join("||",
                            tipo, texto, color,
                            autoAcum ? "1" : "0",
                            manAcum ? "1" : "0",
                            decimal.Round(lleva, 2).ToString(System.Globalization.CultureInfo.InvariantCulture),
                            decimal.Round(paga, 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        // Several promos on one product are joined with ";;", and the fields
                        // within each promo with "||". For example:
                        // "O||-20%||||1||0||0||0;;N||3x2||||1||1||3||2".
                        p.promo = p.promo.Length == 0 ? compl : p.promo + ";;" + compl;
                    }
                }
            }

            // Videos del producto, unidos con '||' y ordenados por prodvideos.orden.
            {
                // Video ids come joined with '||'. Blank ids are filtered both in SQL and when
                // splitting.
                var sql = """
                    SELECT producto,
                           STRING_AGG(RTRIM(video_id), '||')
                             WITHIN GROUP (ORDER BY orden) AS videos
                    FROM prodvideos
                    WHERE video_id IS NOT NULL AND LEN(RTRIM(video_id)) > 0
                    GROUP BY producto
                    """;
                using var vcmd = new SqlCommand(sql, cn);
                using var vrd = await vcmd.ExecuteReaderAsync();
                while (await vrd.ReadAsync())
                {
                    var codigo = vrd.GetInt32(0);
                    if (!porCodigo.TryGetValue(codigo, out var delCodigo)) continue;
                    var videos = (vrd.IsDBNull(1) ? "" : vrd.GetString(1))
                        .Split("||", StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Trim())
                        .Where(s => s.Length > 0)
                        .ToList();
                    foreach (var p in delCodigo) p.videos = videos;
                }
            }
        }
        catch (SqlException) { /* tabla o columna recien creada: sigue el catalogo */ }

        // Grupos de variantes con el check agrupado_web: se muestran como una
        // sola ficha en la web y en la app.
        //
        // Si la consulta falla -el campo agrupado_web todavia no existe en la
        // base- el catalogo sigue funcionando sin el agrupamiento.
        try
        {
            // El grupo puede agruparse por varios atributos a la vez. Se juntan
            // los nombres en el orden del atributo en el grupo, y cada producto
            // lleva sus valores en ese mismo orden.
            var grupos = new Dictionary<int, (string nombre, string atributos)>();
            // atributos holds "descrip~unidad~antecede" per attribute, joined with '||' in
            // vga.orden. The values in the second query use the same order, so the Nth value
            // belongs to the Nth attribute.
            var sql = """
                SELECT g.id,
                       RTRIM(g.descrip) AS nombre,
                       STRING_AGG(CONCAT(RTRIM(a.descrip), '~', RTRIM(ISNULL(a.unidad, '')), '~', RTRIM(ISNULL(vga.antecede, ''))), '||')
                         WITHIN GROUP (ORDER BY vga.orden) AS atributos
                FROM variantes_grupos g
                INNER JOIN variantes_grupos_atributos vga ON vga.grupo = g.id
                INNER JOIN atributos a ON a.id = vga.atributo
                WHERE g.agrupado_web = 1
                GROUP BY g.id, g.descrip
                """;
            using (var vcmd = new SqlCommand(sql, cn))
            using (var vrd = await vcmd.ExecuteReaderAsync())
                while (await vrd.ReadAsync())
                    // descripcion, unidad y antecede vienen juntos por atributo,
                    // separados por '~'.
                    grupos[vrd.GetInt32(0)] = (
                        vrd.IsDBNull(1) ? "" : vrd.GetString(1),
                        vrd.IsDBNull(2) ? "" : vrd.GetString(2));

            // With no agrupado_web groups, the per-product values are not queried.
            if (grupos.Count > 0)
            {
                sql = """
                    SELECT vp.grupo, vp.producto,
                           STRING_AGG(RTRIM(ISNULL(vp.valor, '')), '||')
                             WITHIN GROUP (ORDER BY vga.orden) AS valores
                    FROM variantes_productos vp
                    INNER JOIN variantes_grupos_atributos vga ON vga.grupo = vp.grupo AND vga.atributo = vp.atributo
                    INNER JOIN variantes_grupos g ON g.id = vp.grupo
                    WHERE g.agrupado_web = 1
                    GROUP BY vp.grupo, vp.producto
                    """;
                using var vcmd = new SqlCommand(sql, cn);
                using var vrd = await vcmd.ExecuteReaderAsync();
                while (await vrd.ReadAsync())
                {
                    int grupo = vrd.GetInt32(0), codigo = vrd.GetInt32(1);
                    // A grupo missing from the first query is skipped. That happens when it has no
                    // attribute rows, because of the INNER JOIN.
                    if (!grupos.TryGetValue(grupo, out var g)) continue;
                    if (!porCodigo.TryGetValue(codigo, out var delCodigo)) continue;
                    var valores = vrd.IsDBNull(2) ? "" : vrd.GetString(2);
                    foreach (var p in delCodigo)
                    {
                        p.variante_grupo     = grupo;
                        p.variante_nombre    = g.nombre;
                        p.variante_atributos = g.atributos;
                        p.variante_valores   = valores;
                    }
                }
            }
        }
        catch (SqlException) { /* el campo nuevo todavia no existe: catalogo sin agrupamiento */ }

        // Grupo de escalado por producto: el menor grupo de variantes con el
        // check escala_grupo al que pertenece. Si la consulta o la columna
        // faltan, el producto queda como estaba.
        try
        {
            // A product in several groups with escala_grupo takes the lowest group id.
            var sql = """
                SELECT vp.producto, MIN(vp.grupo) AS grupo
                FROM variantes_productos vp
                INNER JOIN variantes_grupos g ON g.id = vp.grupo
                WHERE ISNULL(g.escala_grupo, 0) = 1
                GROUP BY vp.producto
                """;
            using var vcmd = new SqlCommand(sql, cn);
            using var vrd = await vcmd.ExecuteReaderAsync();
            while (await vrd.ReadAsync())
            {
                int codigo = vrd.GetInt32(0), grupo = vrd.GetInt32(1);
                if (!porCodigo.TryGetValue(codigo, out var delCodigo)) continue;
                foreach (var p in delCodigo) p.escala_grupo = grupo;
            }
        }
        catch (SqlException) { /* campo escala_grupo todavia no llego al cliente */ }

        // Descripcion para la web: se manda aparte cuando el producto la tiene;
        // productos.descrip queda como estaba.
        try
        {
            // Only non-blank descrip_web values are sent, trimmed. Other products keep the default
            // descrip_web.
            var sql = """
                SELECT codigo, descrip_web
                FROM productos
                WHERE LEN(RTRIM(ISNULL(descrip_web, ''))) > 0
                """;
            using var vcmd = new SqlCommand(sql, cn);
            using var vrd = await vcmd.ExecuteReaderAsync();
            while (await vrd.ReadAsync())
            {
                int codigo = vrd.GetInt32(0);
                if (!porCodigo.TryGetValue(codigo, out var delCodigo)) continue;
                var dweb = vrd.IsDBNull(1) ? "" : vrd.GetString(1).Trim();
                foreach (var p in delCodigo) p.descrip_web = dweb;
            }
        }
        catch (SqlException) { /* campo nuevo todavia no llego: la descripcion de siempre */ }

        // Metodos de entrega del producto, unidos con '||'. Sin filas el
        // producto queda sin restriccion; si la tabla todavia no llego, igual.
        try
        {
            // The methods are sorted by metodo itself, not by their text form. A product without
            // rows keeps the default entregas.
            var sql = """
                SELECT producto,
                       STRING_AGG(CONVERT(varchar(10), metodo), '||')
                         WITHIN GROUP (ORDER BY metodo) AS entregas
                FROM producto_metodos_entrega
                GROUP BY producto
                """;
            using var vcmd = new SqlCommand(sql, cn);
            using var vrd = await vcmd.ExecuteReaderAsync();
            while (await vrd.ReadAsync())
            {
                int codigo = vrd.GetInt32(0);
                if (!porCodigo.TryGetValue(codigo, out var delCodigo)) continue;
                var entregas = vrd.IsDBNull(1) ? "" : vrd.GetString(1);
                foreach (var p in delCodigo) p.entregas = entregas;
            }
        }
        catch (SqlException) { /* tabla recien creada: sigue en todos los canales */ }
    }
}
