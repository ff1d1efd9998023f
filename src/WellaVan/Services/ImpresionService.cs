/*
 * Gathers what is needed to print sales documents from the web by reading the facturas tables
 * directly, and relies on ComprobantesWebService for vendor access checks and account history.
 * Obtener builds one object for a single document, or returns null with a message in error.
 * ItemsVarios returns the item lines of many documents in one query.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace WellaVan.Services;

/// <summary>Datos para imprimir comprobantes desde la web.</summary>
public class ImpresionService
{
    private readonly string _connectionString;
    private readonly ComprobantesWebService _web;

    public ImpresionService(IConfiguration configuration, ComprobantesWebService web)
    {
        _connectionString = configuration.GetConnectionString("TelsalixDb")!;
        _web = web;
    }

    /// <summary>
    /// NCom and Id pick the document; Cuenta is how many recent account movements to add (0 adds
    /// none), and a positive CuentaSerie limits them to that series; Listas adds a list price per
    /// item; a Sucursal above 0 prints that branch instead of the company; a null Vendedor lifts
    /// the client restriction.
    /// </summary>
    public class Parametros
    {
        public int NCom { get; set; }
        public long Id { get; set; }
        public int Cuenta { get; set; }
        public int CuentaSerie { get; set; }
        public bool Listas { get; set; }
        public int Sucursal { get; set; }
        public string? Vendedor { get; set; }
    }

    /// <summary>
    /// Todo para imprimir un comprobante: empresa o sucursal, encabezado, ítems, pagos, totales con neto e IVA por
    /// tasa y, si se piden, los últimos movimientos de la cuenta del cliente y el precio de lista de cada ítem.
    /// Un vendedor, solo de sus clientes.
    /// </summary>
    public object? Obtener(Parametros p, out string error)
    {
        error = "";
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        var enc = cn.Filas(@"
            SELECT f.id, f.ncom, ISNULL(t.descrip, '') AS tipo, f.letra, f.pventa, f.numero, ISNULL(f.nfiscal, '') AS nfiscal, f.fecha,
                   f.cliente, ISNULL(c.descrip, '') AS nombre, ISNULL(c.documento, '') AS documento, ISNULL(c.domicilio, '') AS domicilio,
                   ISNULL(c.iva_condicion, '') AS iva_condicion, ISNULL(c.lista, 0) AS lista, f.vendedor, ISNULL(v.descrip, '') AS vendedor_nombre,
                   ISNULL(f.pendiente, 0) AS pendiente, f.cae, f.cae_vence, f.descuento, f.neto, f.iva, f.total, f.debe
            FROM facturas f
            LEFT JOIN tipos_comprobante t ON t.ncom = f.ncom
            LEFT JOIN clientes c ON c.codigo = f.cliente
            LEFT JOIN vendedores v ON v.codigo = f.vendedor
            WHERE f.id = @id AND f.ncom = @ncom", ("@id", (int)p.Id), ("@ncom", p.NCom));
        // error stays empty on success; a failure returns before anything else is read.
        if (enc.Count == 0) { error = "El comprobante no existe."; return null; }
        var f = enc[0];
        // The vendor check runs on the document's client before items, payments or the account are
        // read.
        if (p.Vendedor != null && !_web.VendedorPuedeVerCliente(p.Vendedor, (string)f["cliente"]!)) { error = "Este cliente no está asignado a tu usuario."; return null; }
        // The header's raw number is replaced with ComprobantesService.Formatear applied to the
        // point of sale and the number.
        f["numero"] = ComprobantesService.Formatear(Convert.ToInt32(f["pventa"]), Convert.ToInt32(f["numero"]));

        // Either branch yields null when no row exists, and the result then carries a null
        // empresa.
        var empresa = p.Sucursal > 0
            ? cn.Filas("SELECT id, descrip AS nombre, domicilio, telefono FROM sucursales WHERE id = @id", ("@id", p.Sucursal)).FirstOrDefault()
            : cn.Filas("SELECT TOP 1 empresa AS nombre, domicilio, cuit, iva_condicion FROM config").FirstOrDefault();
        // The list number becomes part of a column name, so it is clamped: 150 selects lista99 and
        // -3 selects lista0.
        var lista = Math.Clamp(Convert.ToInt32(f["lista"]), 0, 99);
        // precio_lista adds VAT and fixed taxes and then applies cambio: lista 100, iva 21,
        // impuestosmonto 5 and cambio 1 give (100 × 1.21 + 5) × 1 = 126.
        var items = cn.Filas(@"
            SELECT i.producto, i.descrip, i.cantidad, i.precio, i.descuento, i.descuento_cantidad, i.iva, i.importe, i.unidad" +
            (p.Listas ? $@", ((ISNULL(pa.lista{lista}, 0) * (1 + pa.iva / 100.0)) + ISNULL(pa.impuestosmonto, 0)) * pa.cambio AS precio_lista" : "") + @"
            FROM facturas_items i LEFT JOIN partidas pa ON pa.producto = i.producto
            WHERE i.factura = @id ORDER BY i.id", ("@id", (int)p.Id));
        var pagos = cn.Filas(@"SELECT ISNULL(m.descrip, '') AS medio, p.elemento, p.detalle, p.talon, p.monto
                                FROM facturas_pagos p LEFT JOIN medios_pago m ON m.id = p.medio WHERE p.factura = @id ORDER BY p.id", ("@id", (int)p.Id));
        var tasas = cn.Filas("SELECT tasa, neto, iva FROM facturas_iva WHERE factura = @id ORDER BY tasa", ("@id", (int)p.Id));

        object? cuenta = null;
        if (p.Cuenta > 0)
        {
            // Starting at 1900-01-01 covers the whole history; an empty array is passed when no
            // series is chosen.
            var cta = _web.Cuenta((string)f["cliente"]!, new DateTime(1900, 1, 1), p.CuentaSerie > 0 ? new[] { p.CuentaSerie } : Array.Empty<int>());
            // Keeps the last p.Cuenta movements in the order Cuenta returns them.
            cuenta = new { saldo = cta.Saldo, movimientos = cta.Movimientos.TakeLast(p.Cuenta) };
        }
        return new
        {
            ok = true, empresa, encabezado = f, items, pagos,
            totales = new { descuento = f["descuento"], neto = f["neto"], iva = f["iva"], total = f["total"], debe = f["debe"], tasas },
            cuenta
        };
    }

    /// <summary>Los ítems de todos los comprobantes pedidos, en renglones cortos y en una sola consulta; un vendedor, solo de sus clientes.</summary>
    public List<Dictionary<string, object?>> ItemsVarios(IEnumerable<(int NCom, long Id)> comprobantes, string? vendedor)
    {
        // Each key joins ncom and id with a colon, e.g. "3:1045", to match CONCAT(f.ncom, ':',
        // f.id) in the query.
        var claves = string.Join(",", comprobantes.Select(c => c.NCom + ":" + c.Id));
        // An empty request returns an empty list without opening a connection.
        if (claves == "") return new();
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        // An empty vendedor sees every document; otherwise only its own clients', unless that
        // vendor has cobra_todos set to 1.
        return cn.Filas(@"
            SELECT f.ncom, f.id, i.producto, i.descrip, i.cantidad, i.precio, i.importe
            FROM facturas f INNER JOIN facturas_items i ON i.factura = f.id
            WHERE CONCAT(f.ncom, ':', f.id) IN (SELECT value FROM STRING_SPLIT(@claves, ','))
              AND (@vendedor = '' OR f.cliente IN (SELECT codigo FROM clientes WHERE vendedor = @vendedor)
                   OR EXISTS (SELECT 1 FROM vendedores v WHERE v.codigo = @vendedor AND ISNULL(v.cobra_todos, 0) = 1))
            ORDER BY f.id, i.id", ("@claves", claves), ("@vendedor", vendedor ?? ""));
    }
}
