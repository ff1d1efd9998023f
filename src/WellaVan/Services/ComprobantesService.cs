/*
 * Records web sales and receipts in facturas and reads the lookup lists behind the sale screens.
 * GuardarComprobante computes item amounts and per-rate totals, and GuardarRecibo sums payments.
 * Both hand a callback to Grabar, which works in one transaction: it checks the client, picks the
 * letter through Letra, numbers the comprobante with ProximoNumero, inserts the header, runs the
 * callback, then writes payments and cheques. EsNoFiscal and Formatear are static, so the AFIP and
 * web services apply the same rules. The remaining methods answer previews and checks made before
 * saving.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using ObvoDex.Models;

namespace WellaVan.Services;

/// <summary>Ventas y recibos de la web: numeración, letra, grabación y consultas auxiliares.</summary>
public class ComprobantesService
{
    private readonly string _connectionString;
    /// <summary>
    /// Point of sale used for numbering and for the header. Defaults to 1 when
    /// Comprobantes:PuntoVenta is not set.
    /// </summary>
    private readonly int _puntoVenta;
    /// <summary>
    /// Caja written on every cheque row created from a payment. Defaults to 1.
    /// </summary>
    private readonly int _caja;

    public ComprobantesService(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("TelsalixDb")!;
        _puntoVenta = configuration.GetValue("Comprobantes:PuntoVenta", 1);
        _caja = configuration.GetValue("Comprobantes:Caja", 1);
    }

    public class ReciboDTO
    {
        public string IdCliente { get; set; } = "";
        public string IdVendedor { get; set; } = "0000000";
        public List<ComprobantePagoDTO> Pagos { get; set; } = [];
    }

    /// <summary>
    /// On success, either UsuarioCodigo (usuario sessions) or VendedorForzado (vendedor sessions)
    /// is set; the other keeps its default.
    /// </summary>
    public class EmisorResultado
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public string? VendedorForzado { get; set; }
        public int UsuarioCodigo { get; set; }
    }

    /// <summary>
    /// Grabar fills Id, Numero, Letra, Total and Debe on success. Error is set only on failure.
    /// </summary>
    public class GuardarResultado
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public long Id { get; set; }
        public string Numero { get; set; } = "";
        public string NFiscal { get; set; } = "";
        public string Letra { get; set; } = "";
        public decimal Total { get; set; }
        public decimal Debe { get; set; }
    }

    /// <summary>Sin CAE y con letra X: todo lo que no es factura, nota de débito o nota de crédito.</summary>
    public static bool EsNoFiscal(int nCom) => nCom is not (1 or 2 or 3);

    /// <summary>
    /// Pads the point of sale to four digits and the number to eight: (3, 42) gives 0003-00000042.
    /// Wider values are not cut, so 123456789 keeps all nine digits.
    /// </summary>
    public static string Formatear(int puntoVenta, int numero) => $"{puntoVenta:0000}-{numero:00000000}";

    /// <summary>El próximo número de ese nCom y letra en el punto de venta de la web, sin tomarlo.</summary>
    public (bool ok, int numero, string formateado, string error) ConsultarProximoNumeroInterno(int nCom, string letra)
    {
        // Only SqlException becomes an error tuple; other exceptions propagate.
        try
        {
            using var cn = new SqlConnection(_connectionString);
            cn.Open();
            // No transaction here, because the value is only a preview. Grabar computes its own
            // number when saving.
            var n = ProximoNumero(cn, null, nCom, letra);
            return (true, n, Formatear(_puntoVenta, n), "");
        }
        catch (SqlException ex) { return (false, 0, "", ex.Message); }
    }

    /// <summary>
    /// The next number is the highest stored for this nCom, letter and point of sale plus one, or 1
    /// when none exist. Other letters and points of sale don't count: A invoices up to 41 give 42
    /// even if B is at 100.
    /// </summary>
    private int ProximoNumero(SqlConnection cn, SqlTransaction? tx, int nCom, string letra)
    {
        using var cmd = new SqlCommand(
            "SELECT ISNULL(MAX(numero), 0) + 1 FROM facturas WHERE ncom = @ncom AND letra = @letra AND pventa = @pventa", cn, tx);
        cmd.Parameters.AddWithValue("@ncom", nCom);
        cmd.Parameters.AddWithValue("@letra", letra);
        cmd.Parameters.AddWithValue("@pventa", _puntoVenta);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Las filas de una consulta, columna por columna.</summary>
    private List<Dictionary<string, object?>> Lista(string sql, params (string, object)[] parametros)
        => Consultas.Filas(_connectionString, sql, parametros);

    /// <summary>
    /// Only types flagged web = 1; a null flag counts as not flagged.
    /// </summary>
    public List<Dictionary<string, object?>> ObtenerTiposComprobanteWeb()
        => Lista("SELECT ncom, descrip FROM tipos_comprobante WHERE ISNULL(web, 0) = 1 ORDER BY ncom");

    /// <summary>
    /// Empresa responsable inscripta: A a un cliente responsable inscripto, B al resto. Otra empresa: C.
    /// </summary>
    public string PreviewLetra(string idCliente)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        return Letra(cn, null, idCliente);
    }

    /// <summary>
    /// Reads the company condition from the first config row, and the client's condition. A missing
    /// client or a null value becomes empty, which yields B when the company is RI and C otherwise.
    /// </summary>
    private static string Letra(SqlConnection cn, SqlTransaction? tx, string cliente)
    {
        using var cmd = new SqlCommand(@"
            SELECT (SELECT TOP 1 ISNULL(iva_condicion, '') FROM config),
                   (SELECT ISNULL(iva_condicion, '') FROM clientes WHERE codigo = @cliente)", cn, tx);
        cmd.Parameters.AddWithValue("@cliente", cliente);
        using var r = cmd.ExecuteReader();
        r.Read();
        var empresa = r.IsDBNull(0) ? "" : r.GetString(0).Trim();
        var cli = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
        return empresa != "RI" ? "C" : cli == "RI" ? "A" : "B";
    }

    /// <summary>
    /// A null digital flag counts as 0. PideCaePorPagoDigital relies on the same flag.
    /// </summary>
    public List<Dictionary<string, object?>> ObtenerMediosDePago()
        => Lista("SELECT id, descrip, ISNULL(digital, 0) AS digital FROM medios_pago ORDER BY id");

    public List<Dictionary<string, object?>> ObtenerTarjetas() => Lista("SELECT id, descrip FROM tarjetas ORDER BY descrip");

    public List<Dictionary<string, object?>> ObtenerBancos() => Lista("SELECT id, descrip FROM bancos ORDER BY descrip");

    /// <summary>
    /// Only active, non-deleted plans of that product, fewest installments first.
    /// </summary>
    public List<Dictionary<string, object?>> ObtenerPlanesProducto(int producto)
        => Lista(@"SELECT id, descrip, cuotas, recargo FROM finan_planes
                   WHERE producto = @producto AND activado = 1 AND ISNULL(borrado, 0) = 0 ORDER BY cuotas", ("@producto", producto));

    /// <summary>Si ese cheque (banco + talón) ya entró, dónde está.</summary>
    public (bool disponible, string caja, string movimiento, string detalle) ChequearChequeDisponible(int bancoId, string talon)
    {
        // talon is trimmed just as Grabar trims it on insert, so a number typed with spaces still
        // matches. No row means the cheque is available.
        var r = Lista("SELECT TOP 1 caja, movimiento, detalle FROM cheques WHERE banco = @banco AND talon = @talon",
                      ("@banco", bancoId), ("@talon", talon.Trim()));
        return r.Count == 0 ? (true, "", "", "")
            : (false, r[0]["caja"]?.ToString() ?? "", r[0]["movimiento"]?.ToString() ?? "", r[0]["detalle"]?.ToString() ?? "");
    }

    /// <summary>Un usuario emite como él mismo; un vendedor, con su código como vendedor del comprobante.</summary>
    public EmisorResultado ResolverEmisor(string tipo, string codigo)
    {
        // The table name is one of two fixed literals and never comes from input. A non-numeric
        // usuario code, or any other tipo, is refused before querying.
        var tabla = tipo == "usuario" && int.TryParse(codigo, out _) ? "usuarios" : tipo == "vendedor" ? "vendedores" : null;
        if (tabla == null) return new EmisorResultado { Error = "Esta sesión no puede emitir comprobantes." };
        // usuario codes are sent as int and vendedor codes as text. A null activado counts as
        // inactive.
        var activo = Lista($"SELECT ISNULL(activado, 0) AS activado FROM {tabla} WHERE codigo = @codigo",
                           ("@codigo", tipo == "usuario" ? int.Parse(codigo) : codigo));
        if (activo.Count == 0 || !Convert.ToBoolean(activo[0]["activado"]))
            return new EmisorResultado { Error = "El emisor no existe o está inactivo." };
        return tipo == "usuario"
            ? new EmisorResultado { Ok = true, UsuarioCodigo = int.Parse(codigo) }
            : new EmisorResultado { Ok = true, VendedorForzado = codigo };
    }

    /// <summary>
    /// Graba la venta en una transacción: encabezado, ítems, pagos, comprobantes asociados, neto e IVA por
    /// tasa y el stock de cada depósito. Los precios son finales, con IVA.
    /// </summary>
    public GuardarResultado GuardarComprobante(ComprobanteDTO dto, int usuarioCodigo)
    {
        // At least one item is required. Every amount below is decimal.
        if (dto.Items.Count == 0) return new GuardarResultado { Error = "El comprobante no tiene ítems." };
        // The global discount becomes a multiplier: 10 percent gives 0.9.
        var factor = 1 - dto.DescuentoPorce / 100m;
        // Per item: quantity times price, less the item percentage, less the fixed discount,
        // rounded to cents. Example: 2 × 100 with 10% and 5 off gives 175. This value, before the
        // global discount, is what facturas_items stores.
        var importes = dto.Items.Select(i =>
            Math.Round(i.Cantidad * i.PrecioUnitario * (1 - i.DescuentoPorce / 100m) - i.DescuentoCantidad, 2)).ToList();
        // Items are grouped by IVA rate after the global discount. Since prices include IVA, each
        // group's gross is split back, so 121 at 21% gives neto 100 and IVA 21. IVA is gross minus
        // neto, so the two always add up to the rounded gross.
        var tasas = dto.Items.Select((i, k) => (i.IvaPorce, importe: importes[k] * factor))
            .GroupBy(x => x.IvaPorce)
            .Select(g =>
            {
                var bruto = Math.Round(g.Sum(x => x.importe), 2);
                var neto = Math.Round(bruto / (1 + g.Key / 100m), 2);
                return (tasa: g.Key, neto, iva: bruto - neto);
            }).ToList();
        // The total is the sum of the rounded gross amounts. debe never goes below zero, so paying
        // 150 on a total of 121 leaves 0.
        var total = tasas.Sum(t => t.neto + t.iva);
        var debe = Math.Max(0, total - dto.Pagos.Sum(p => p.Monto));

        // The callback runs inside Grabar's transaction once the header row exists and receives
        // its id. It returns the totals reported to the caller.
        return Grabar(dto.NCom, dto.IdCliente, dto.IdVendedor, usuarioCodigo, dto.Pagos, (cn, tx, id) =>
        {
            // The header was inserted with zero amounts; here they are replaced with the computed
            // ones.
            cn.Ejecutar(tx, @"UPDATE facturas SET descuento = @descuento, neto = @neto, iva = @iva, total = @total, debe = @debe,
                                   pendiente = @pendiente, concepto = @concepto, moneda = @moneda, cambio = @cambio,
                                   transporte = @transporte, bultos = @bultos WHERE id = @id",
                ("@descuento", dto.DescuentoPorce), ("@neto", tasas.Sum(t => t.neto)), ("@iva", tasas.Sum(t => t.iva)),
                ("@total", total), ("@debe", debe), ("@pendiente", dto.Pendiente), ("@concepto", dto.Concepto),
                ("@moneda", dto.Moneda), ("@cambio", dto.Cambio), ("@transporte", dto.Transporte), ("@bultos", dto.Bultos), ("@id", id));
            for (int k = 0; k < dto.Items.Count; k++)
            {
                var i = dto.Items[k];
                cn.Ejecutar(tx, @"INSERT INTO facturas_items (factura, producto, descrip, cantidad, precio, descuento, descuento_cantidad,
                                       iva, importe, unidad, deposito, costo)
                                   VALUES (@id, @producto, @descrip, @cantidad, @precio, @descuento, @descuentoCantidad, @iva, @importe,
                                       @unidad, @deposito, @costo)",
                    ("@id", id), ("@producto", i.IdProducto), ("@descrip", i.Descripcion), ("@cantidad", i.Cantidad),
                    ("@precio", i.PrecioUnitario), ("@descuento", i.DescuentoPorce), ("@descuentoCantidad", i.DescuentoCantidad),
                    ("@iva", i.IvaPorce), ("@importe", importes[k]), ("@unidad", i.UnidadMedida), ("@deposito", i.Deposito), ("@costo", i.Costo));
                // Stock changes only for items with a warehouse. A credit note (nCom 3) adds the
                // quantity back, every other type subtracts it, and the stock row is created if
                // missing. Example: selling 2 from a warehouse holding 10 leaves 8.
                if (i.Deposito > 0)
                    cn.Ejecutar(tx, @"IF EXISTS (SELECT 1 FROM stock WHERE producto = @producto AND deposito = @deposito)
                                           UPDATE stock SET stock = stock + @cantidad WHERE producto = @producto AND deposito = @deposito
                                       ELSE
                                           INSERT INTO stock (producto, deposito, stock) VALUES (@producto, @deposito, @cantidad)",
                        ("@producto", i.IdProducto), ("@deposito", i.Deposito), ("@cantidad", dto.NCom == 3 ? i.Cantidad : -i.Cantidad));
            }
            // One facturas_iva row per rate. SolicitarCae reads these rows to build its AlicIva
            // list.
            foreach (var t in tasas)
                cn.Ejecutar(tx, "INSERT INTO facturas_iva (factura, tasa, neto, iva) VALUES (@id, @tasa, @neto, @iva)",
                    ("@id", id), ("@tasa", t.tasa), ("@neto", t.neto), ("@iva", t.iva));
            // A null date or CUIT is stored as an empty string, and a null linked id as NULL.
            foreach (var a in dto.ComprobantesAsociados)
                cn.Ejecutar(tx, @"INSERT INTO facturas_asociados (factura, tipo, comprobante, fecha, pdv, numero, cuit, id_fac)
                                   VALUES (@id, @tipo, @comprobante, @fecha, @pdv, @numero, @cuit, @idFac)",
                    ("@id", id), ("@tipo", a.TipoAsoc), ("@comprobante", a.ComprobanteAsoc), ("@fecha", a.FechaAsoc ?? ""),
                    ("@pdv", a.PdvAsoc), ("@numero", a.NumeroAsoc), ("@cuit", a.CuitAsoc ?? ""), ("@idFac", (object?)a.IdFacAsoc ?? DBNull.Value));
            return (total, debe);
        });
    }

    /// <summary>Un recibo (nCom 8, letra X): su total es el de sus pagos, a favor en la cuenta del cliente.</summary>
    public GuardarResultado GuardarRecibo(ReciboDTO dto, int usuarioCodigo)
    {
        // A receipt needs at least one payment. Its letter is X because nCom 8 is not fiscal.
        if (dto.Pagos.Count == 0) return new GuardarResultado { Error = "El recibo no tiene pagos." };
        var total = dto.Pagos.Sum(p => p.Monto);
        return Grabar(8, dto.IdCliente, dto.IdVendedor, usuarioCodigo, dto.Pagos, (cn, tx, id) =>
        {
            // A receipt leaves nothing owed; its total is the sum paid.
            cn.Ejecutar(tx, "UPDATE facturas SET total = @total, debe = 0 WHERE id = @id", ("@total", total), ("@id", id));
            return (total, 0m);
        });
    }

    /// <summary>
    /// Lo común a ventas y recibos: cliente, letra, número, encabezado y pagos (con los cheques), en una transacción.
    /// </summary>
    private GuardarResultado Grabar(int nCom, string cliente, string vendedor, int usuario, List<ComprobantePagoDTO> pagos,
                                    Func<SqlConnection, SqlTransaction, int, (decimal total, decimal debe)> detalle)
    {
        // Every statement runs on this connection and transaction. Returning early or throwing
        // disposes the transaction without Commit, which rolls back the rows written so far.
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        using var tx = cn.BeginTransaction();
        // Client existence is checked first; a null client is compared as empty.
        using (var chk = new SqlCommand("SELECT COUNT(*) FROM clientes WHERE codigo = @cliente", cn, tx))
        {
            chk.Parameters.AddWithValue("@cliente", cliente ?? "");
            if (Convert.ToInt32(chk.ExecuteScalar()) == 0) return new GuardarResultado { Error = "El cliente no existe." };
        }
        // Non-fiscal types always get X. Fiscal types take A, B or C from the company and client
        // conditions.
        var letra = EsNoFiscal(nCom) ? "X" : Letra(cn, tx, cliente!);
        // The number is read inside the transaction, just before the insert that uses it.
        var numero = ProximoNumero(cn, tx, nCom, letra);
        int id;
        // Amounts start at zero and the callback sets them. fecha is the database server's time,
        // and SCOPE_IDENTITY returns the id of this insert, which keys every child row.
        using (var cmd = new SqlCommand(@"
            INSERT INTO facturas (ncom, letra, pventa, numero, fecha, cliente, vendedor, usuario, total, debe, pendiente)
            VALUES (@ncom, @letra, @pventa, @numero, GETDATE(), @cliente, @vendedor, @usuario, 0, 0, 0);
            SELECT CAST(SCOPE_IDENTITY() AS int)", cn, tx))
        {
            cmd.Parameters.AddWithValue("@ncom", nCom);
            cmd.Parameters.AddWithValue("@letra", letra);
            cmd.Parameters.AddWithValue("@pventa", _puntoVenta);
            cmd.Parameters.AddWithValue("@numero", numero);
            cmd.Parameters.AddWithValue("@cliente", cliente);
            cmd.Parameters.AddWithValue("@vendedor", vendedor ?? "");
            cmd.Parameters.AddWithValue("@usuario", usuario);
            id = Convert.ToInt32(cmd.ExecuteScalar());
        }
        // The callback runs before the payments are written.
        var (total, debe) = detalle(cn, tx, id);
        var formateado = Formatear(_puntoVenta, numero);
        foreach (var p in pagos)
        {
            // Every payment is stored. When it also qualifies as a cheque, a cheques row is added
            // with this comprobante as the movement, and its detalle reads like "1 B 0001-00000042
            // - " followed by the client code.
            cn.Ejecutar(tx, @"INSERT INTO facturas_pagos (factura, medio, elemento, detalle, talon, monto, fecha, monto_base, plan_id, producto)
                               VALUES (@id, @medio, @elemento, @detalle, @talon, @monto, @fecha, @montoBase, @plan, @producto)",
                ("@id", id), ("@medio", p.MedioDePagoId), ("@elemento", p.Elemento), ("@detalle", p.Detalle), ("@talon", p.Talon),
                ("@monto", p.Monto), ("@fecha", p.Fecha ?? ""), ("@montoBase", p.MontoBase), ("@plan", p.PlanId), ("@producto", p.ProductoId));
            // Un cheque: el id del banco en Elemento y su número en Talon.
            if (!string.IsNullOrWhiteSpace(p.Talon) && int.TryParse(p.Elemento, out var banco))
                cn.Ejecutar(tx, "INSERT INTO cheques (banco, talon, caja, movimiento, detalle) VALUES (@banco, @talon, @caja, @movimiento, @detalle)",
                    ("@banco", banco), ("@talon", p.Talon.Trim()), ("@caja", _caja), ("@movimiento", id),
                    ("@detalle", $"{nCom} {letra} {formateado} - {cliente}"));
        }
        // Commit happens only after the header, detail, payments and cheques have all been
        // written.
        tx.Commit();
        return new GuardarResultado { Ok = true, Id = id, Numero = formateado, Letra = letra, Total = total, Debe = debe };
    }

    /// <summary>Fiscal, no pendiente y con algún pago en un medio digital.</summary>
    public bool PideCaePorPagoDigital(int nCom, long id)
    {
        // Non-fiscal types return false without querying.
        if (EsNoFiscal(nCom)) return false;
        // True only for a non-pending row with at least one payment whose medium has digital = 1.
        // A null pendiente counts as not pending.
        return Lista(@"SELECT 1 AS si FROM facturas f
                       WHERE f.id = @id AND ISNULL(f.pendiente, 0) = 0 AND EXISTS (
                           SELECT 1 FROM facturas_pagos p INNER JOIN medios_pago m ON m.id = p.medio
                           WHERE p.factura = f.id AND ISNULL(m.digital, 0) = 1)", ("@id", (int)id)).Count > 0;
    }
}
