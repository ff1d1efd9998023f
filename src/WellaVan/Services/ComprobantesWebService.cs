/*
 * Serves the web views of issued comprobantes: shared PDFs, mail delivery, listings and client
 * account statements. Comprobante loads a facturas row with its client data, and
 * ComprobanteVisible adds the vendedor restriction through VendedorPuedeVerCliente. GuardarPdf,
 * MailsDelComprobante and EnviarPorMail all go through that check. PDFs are stored in
 * pdfs_compartidos under a random token that PdfPorToken resolves later. Emitidos filters a
 * listing by dates, text and client, and Cuenta builds a running balance from sales, credits,
 * receipts and payments.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace WellaVan.Services;

/// <summary>Compartir y mandar por mail los PDF, comprobantes emitidos y cuenta corriente de clientes.</summary>
public class ComprobantesWebService
{
    private readonly string _connectionString;
    private readonly IConfiguration _config;

    public ComprobantesWebService(IConfiguration configuration)
    {
        _config = configuration;
        _connectionString = configuration.GetConnectionString("TelsalixDb")!;
    }

    /// <summary>
    /// Data for sharing: the token plus the client's name and phone parts. For an account PDF,
    /// Numero stays empty and Total stays 0.
    /// </summary>
    public class PdfGuardado
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public string Token { get; set; } = "";
        public string Cliente { get; set; } = "";
        public string Precelular { get; set; } = "";
        public string Celular { get; set; } = "";
        public string Numero { get; set; } = "";
        public decimal Total { get; set; }
    }

    public class CuentaResultado
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public decimal Saldo { get; set; }
        public List<Movimiento> Movimientos { get; set; } = new();
    }

    /// <summary>
    /// Saldo is the running balance after this row.
    /// </summary>
    public class Movimiento
    {
        public DateTime? Fecha { get; set; }
        public int NCom { get; set; }
        public int Id { get; set; }
        public string Letra { get; set; } = "";
        public string Numero { get; set; } = "";
        public string Detalle { get; set; } = "";
        public decimal Debe { get; set; }
        public decimal Haber { get; set; }
        public decimal Saldo { get; set; }
    }

    /// <summary>El comprobante con su cliente: null si no existe.</summary>
    private Dictionary<string, object?>? Comprobante(int nCom, long id)
    {
        // ISNULL turns missing client data into empty strings, which the string casts below rely
        // on.
        var r = Lista(@"SELECT f.cliente, f.pventa, f.numero, ISNULL(f.nfiscal, '') AS nfiscal, f.total, ISNULL(c.descrip, '') AS nombre,
                               ISNULL(c.email, '') AS email, ISNULL(c.precelular, '') AS precelular, ISNULL(c.celular, '') AS celular
                        FROM facturas f LEFT JOIN clientes c ON c.codigo = f.cliente WHERE f.id = @id AND f.ncom = @ncom",
                        ("@id", (int)id), ("@ncom", nCom));
        if (r.Count == 0) return null;
        var f = r[0];
        // numero is replaced by the display number, which is the fiscal one when present.
        f["numero"] = Numero(f);
        return f;
    }

    /// <summary>El número fiscal si lo tiene; si no, el interno.</summary>
    private static string Numero(Dictionary<string, object?> f)
        => (string)f["nfiscal"]! != "" ? (string)f["nfiscal"]! : ComprobantesService.Formatear(Convert.ToInt32(f["pventa"]), Convert.ToInt32(f["numero"]));

    /// <summary>El comprobante si existe y, para un vendedor, si el cliente es suyo; si no, el error.</summary>
    private (Dictionary<string, object?>? f, string error) ComprobanteVisible(int nCom, long id, string? vendedor)
    {
        var f = Comprobante(nCom, id);
        if (f == null) return (null, "El comprobante no existe.");
        // A null vendedor means no restriction. Otherwise the client must be assigned to that
        // vendedor, or the vendedor must collect from all clients.
        if (vendedor != null && !VendedorPuedeVerCliente(vendedor, (string)f["cliente"]!))
            return (null, "Este cliente no está asignado a tu usuario.");
        return (f, "");
    }

    /// <summary>
    /// Addresses may be separated by semicolons or commas, and blanks are dropped, so one address
    /// followed by a trailing comma yields one entry.
    /// </summary>
    private static List<string> Mails(Dictionary<string, object?> f)
        => ((string)f["email"]!).Split(';', ',').Select(m => m.Trim()).Where(m => m != "").ToList();

    private List<Dictionary<string, object?>> Lista(string sql, params (string, object)[] parametros)
        => Consultas.Filas(_connectionString, sql, parametros);

    private string Guardar(byte[] pdf, string quien, int nCom, long id, string cliente, string numero)
    {
        // 16 random bytes give a 32-character lowercase hex token, the only key PdfPorToken needs.
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        // A null quien is stored as empty.
        cn.Ejecutar(null, @"INSERT INTO pdfs_compartidos (token, pdf, quien, fecha, ncom, factura, cliente, numero)
                            VALUES (@token, @pdf, @quien, GETDATE(), @ncom, @factura, @cliente, @numero)",
            ("@token", token), ("@pdf", pdf), ("@quien", quien ?? ""), ("@ncom", nCom), ("@factura", (int)id), ("@cliente", cliente), ("@numero", numero));
        return token;
    }

    /// <summary>Guarda el PDF de un comprobante bajo un token nuevo; un vendedor, solo de sus clientes.</summary>
    public PdfGuardado GuardarPdf(int nCom, long id, byte[] pdf, string quien, string? vendedor)
    {
        var (f, error) = ComprobanteVisible(nCom, id, vendedor);
        if (f == null) return new PdfGuardado { Error = error };
        return new PdfGuardado
        {
            Ok = true, Token = Guardar(pdf, quien, nCom, id, (string)f["cliente"]!, (string)f["numero"]!),
            Cliente = (string)f["nombre"]!, Precelular = (string)f["precelular"]!, Celular = (string)f["celular"]!,
            Numero = (string)f["numero"]!, Total = Convert.ToDecimal(f["total"])
        };
    }

    /// <summary>Lo mismo para el PDF de la cuenta de un cliente.</summary>
    public PdfGuardado GuardarPdfCuenta(string cliente, byte[] pdf, string quien)
    {
        // The account PDF is stored with nCom 0, factura 0 and a numero of cuenta- followed by the
        // client code.
        var c = Lista("SELECT descrip, ISNULL(precelular, '') AS precelular, ISNULL(celular, '') AS celular FROM clientes WHERE codigo = @c", ("@c", cliente));
        if (c.Count == 0) return new PdfGuardado { Error = "El cliente no existe." };
        return new PdfGuardado
        {
            Ok = true, Token = Guardar(pdf, quien, 0, 0, cliente, "cuenta-" + cliente),
            Cliente = (string)c[0]["descrip"]!, Precelular = (string)c[0]["precelular"]!, Celular = (string)c[0]["celular"]!
        };
    }

    public (byte[]? pdf, string numero) PdfPorToken(string token)
    {
        // A null token is searched as empty. No matching row gives a null PDF.
        var r = Lista("SELECT pdf, numero FROM pdfs_compartidos WHERE token = @token", ("@token", token ?? ""));
        return r.Count == 0 ? (null, "") : ((byte[]?)r[0]["pdf"], (string)r[0]["numero"]!);
    }

    /// <summary>Los mails del cliente del comprobante.</summary>
    public (bool ok, string error, List<string> mails) MailsDelComprobante(int nCom, long id, string? vendedor)
    {
        var (f, error) = ComprobanteVisible(nCom, id, vendedor);
        return f == null ? (false, error, new()) : (true, "", Mails(f));
    }

    /// <summary>El PDF adjunto, a la dirección dada o a las del cliente, con la cuenta de correo de la empresa.</summary>
    public (bool ok, string error) EnviarPorMail(int nCom, long id, byte[] pdf, string email, string? vendedor)
    {
        var (f, error) = ComprobanteVisible(nCom, id, vendedor);
        if (f == null) return (false, error);
        // An explicit address replaces the client's list. With no address given and no client
        // mail, nothing is sent.
        var destinos = string.IsNullOrWhiteSpace(email) ? Mails(f) : new List<string> { email.Trim() };
        if (destinos.Count == 0) return (false, "El cliente no tiene mail.");
        var numero = (string)f["numero"]!;
        // The company name comes from the first config row, trimmed, and is empty when config has
        // no rows. It appears in the subject and body and is passed to CorreoSmtp.Enviar.
        var empresa = Lista("SELECT TOP 1 RTRIM(ISNULL(empresa, '')) AS empresa FROM config").FirstOrDefault()?["empresa"]?.ToString() ?? "";
        // Any exception while building or sending the message is returned as its text instead of
        // propagating.
        try
        {
            using var msg = new System.Net.Mail.MailMessage();
            destinos.ForEach(msg.To.Add);
            msg.Subject = $"Comprobante {numero} - {empresa}";
            msg.Body = $"Te enviamos el comprobante {numero} de {empresa}.";
            // The MemoryStream wraps the given bytes and is released together with the message.
            msg.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(pdf), $"comprobante-{numero}.pdf", "application/pdf"));
            CorreoSmtp.Enviar(_config, msg, empresa);
            return (true, "");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Only types with at least one issued comprobante. A type missing from tipos_comprobante gets
    /// an empty description.
    /// </summary>
    public List<Dictionary<string, object?>> TiposEmitidos()
        => Lista(@"SELECT DISTINCT f.ncom, ISNULL(t.descrip, '') AS descrip FROM facturas f
                   LEFT JOIN tipos_comprobante t ON t.ncom = f.ncom ORDER BY f.ncom");

    /// <summary>
    /// Los comprobantes de ese tipo entre las fechas, por texto (nombre del cliente o número) y cliente; un vendedor
    /// solo los suyos; a lo sumo limite si es mayor que 0. Resumen: cuántos y su total.
    /// </summary>
    public (List<Dictionary<string, object?>>? filas, object? resumen, string error) Emitidos(int nCom, DateTime desde, DateTime hasta,
        string texto, string cliente, string? vendedor, int limite)
    {
        // TOP (@limite) is added only when limite is positive; the parameter is passed either way.
        var sql = @"SELECT " + (limite > 0 ? "TOP (@limite) " : "") + @"f.id, f.ncom, f.letra, f.pventa, f.numero, ISNULL(f.nfiscal, '') AS nfiscal,
                           f.fecha, f.cliente, ISNULL(c.descrip, '') AS nombre, f.vendedor, f.total, f.debe, ISNULL(f.cae, '') AS cae,
                           ISNULL(f.pendiente, 0) AS pendiente
                    FROM facturas f LEFT JOIN clientes c ON c.codigo = f.cliente
                    WHERE f.ncom = @ncom AND f.fecha >= @desde AND f.fecha < @hasta
                      AND (@texto = '' OR UPPER(c.descrip) LIKE @patron OR CAST(f.numero AS varchar(10)) = @texto OR f.nfiscal LIKE @patron)
                      AND (@cliente = '' OR f.cliente = @cliente)
                      AND (@vendedor = '' OR f.vendedor = @vendedor)
                    ORDER BY f.fecha DESC, f.id DESC";
        try
        {
            var t = (texto ?? "").Trim();
            // hasta becomes the following midnight and is exclusive, so the same day for desde and
            // hasta covers that whole day. Text matches the uppercased client name, the exact
            // internal number, or any part of the fiscal number. An empty text, client or vendedor
            // disables that filter.
            var filas = Lista(sql, ("@limite", limite), ("@ncom", nCom), ("@desde", desde.Date), ("@hasta", hasta.Date.AddDays(1)),
                ("@texto", t), ("@patron", "%" + t.ToUpperInvariant() + "%"), ("@cliente", (cliente ?? "").Trim()), ("@vendedor", vendedor ?? ""));
            // Unlike Comprobante, numero here is always the internal formatted number; the fiscal
            // one stays in nfiscal.
            foreach (var f in filas) f["numero"] = ComprobantesService.Formatear(Convert.ToInt32(f["pventa"]), Convert.ToInt32(f["numero"]));
            // The summary covers only the rows returned, so with a limit it counts just those.
            return (filas, new { cantidad = filas.Count, total = filas.Sum(f => Convert.ToDecimal(f["total"])) }, "");
        }
        catch (SqlException ex) { return (null, null, ex.Message); }
    }

    /// <summary>
    /// La cuenta del cliente en orden de fecha con el saldo corrido: facturas y notas de débito deben; notas de
    /// crédito, recibos y lo pagado con un comprobante, hasta su total, haben. Lo anterior a desde va como un saldo inicial; con
    /// comps, solo esos nCom.
    /// </summary>
    public CuentaResultado Cuenta(string cliente, DateTime desde, IEnumerable<int> comps)
    {
        // A null client is checked as empty.
        if (Lista("SELECT codigo FROM clientes WHERE codigo = @c", ("@c", cliente ?? "")).Count == 0)
            return new CuentaResultado { Error = "El cliente no existe." };
        var filtro = comps?.ToList() ?? new();
        // The first part gives one row per invoice or debit note (debe) and per credit note or
        // receipt (haber). The second part gives, for each invoice or debit note with payments,
        // one haber row holding the sum paid capped at its total, marked pago 1. Ordering by date,
        // id and pago puts each payment row right after its comprobante.
        var filas = Lista(@"
            SELECT f.fecha, f.ncom, f.id, f.letra, f.pventa, f.numero, ISNULL(f.nfiscal, '') AS nfiscal,
                   CASE WHEN f.ncom IN (1, 2) THEN f.total ELSE 0 END AS debe,
                   CASE WHEN f.ncom IN (3, 8) THEN f.total ELSE 0 END AS haber, 0 AS pago
            FROM facturas f WHERE f.cliente = @c AND f.ncom IN (1, 2, 3, 8)
            UNION ALL
            SELECT f.fecha, f.ncom, f.id, f.letra, f.pventa, f.numero, ISNULL(f.nfiscal, '') AS nfiscal, 0,
                   CASE WHEN SUM(p.monto) > f.total THEN f.total ELSE SUM(p.monto) END, 1
            FROM facturas f INNER JOIN facturas_pagos p ON p.factura = f.id
            WHERE f.cliente = @c AND f.ncom IN (1, 2)
            GROUP BY f.fecha, f.ncom, f.id, f.letra, f.pventa, f.numero, f.nfiscal, f.total
            ORDER BY 1, 3, 10", ("@c", cliente));
        var r = new CuentaResultado { Ok = true };
        decimal? anterior = null;
        // The nCom filter applies before the balance is summed, so the balance reflects only the
        // chosen types. Payment rows carry nCom 1 or 2, so a filter of only 8 leaves them out.
        foreach (var f in filas.Where(f => filtro.Count == 0 || filtro.Contains(Convert.ToInt32(f["ncom"]))))
        {
            var m = new Movimiento
            {
                Fecha = (DateTime?)f["fecha"], NCom = Convert.ToInt32(f["ncom"]), Id = Convert.ToInt32(f["id"]), Letra = (string)f["letra"]!,
                Numero = Numero(f),
                Detalle = Convert.ToInt32(f["pago"]) == 1 ? "Pago con el comprobante" : "",
                Debe = Convert.ToDecimal(f["debe"]), Haber = Convert.ToDecimal(f["haber"])
            };
            // Example: an invoice of 100 followed by its payment of 30 gives balances of 100 and
            // then 70.
            r.Saldo += m.Debe - m.Haber;
            m.Saldo = r.Saldo;
            // Rows before desde are not listed, but their effect stays in the running balance, and
            // the last of them sets the opening line. desde is compared with its time part, and a
            // row without a date is always listed.
            if (m.Fecha < desde) anterior = r.Saldo; else r.Movimientos.Add(m);
        }
        // The opening line has no debe or haber, only the balance carried. If the example above
        // falls before desde, it shows 70.
        if (anterior != null) r.Movimientos.Insert(0, new Movimiento { Fecha = desde, Detalle = "Saldo anterior", Saldo = anterior.Value });
        return r;
    }

    /// <summary>El cliente es de ese vendedor, o el vendedor cobra a todos los clientes (vendedores.cobra_todos).</summary>
    public bool VendedorPuedeVerCliente(string vendedor, string cliente)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        using var cmd = new SqlCommand(@"
            SELECT COUNT(*) FROM clientes c
            WHERE c.codigo = @cliente
              AND (c.vendedor = @vendedor OR EXISTS (SELECT 1 FROM vendedores v WHERE v.codigo = @vendedor AND ISNULL(v.cobra_todos, 0) = 1))", cn);
        // A nonexistent client gives false even for a vendedor with cobra_todos, because the count
        // runs over clientes rows. A null client is searched as empty.
        cmd.Parameters.AddWithValue("@cliente", cliente ?? "");
        cmd.Parameters.AddWithValue("@vendedor", vendedor);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }
}
