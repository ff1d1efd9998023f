/*
 * Plain data holders for payments: which payment methods a merchant enables, an order's total and
 * payment state, and the outcome of a payment request with its error, link and status. Only the
 * enablement check has logic.
 */
namespace WellaVan.Services;

/// <summary>
/// Opciones de pago habilitadas por el comercio.
/// </summary>
public class OpcionesPagoWeb
{
    public bool Convenir { get; set; }
    public bool Transferencia { get; set; }
    public bool MercadoPago { get; set; }
    /// <summary>Alias para transferencia.</summary>
    public string Alias { get; set; }
    /// <summary>Banco a donde transferir.</summary>
    public string AliasBanco { get; set; }
    /// <summary>Titular de la cuenta.</summary>
    public string AliasTitular { get; set; }

    /// <summary>
    /// True if any of the three methods is enabled, e.g. only Transferencia set gives true; false
    /// when all three are off.
    /// </summary>
    public bool Alguna => Convenir || Transferencia || MercadoPago;
}

public class PedidoPago
{
    public int Id { get; set; }
    public int IdCliente { get; set; }
    public decimal Total { get; set; }
    public bool Facturado { get; set; }
    public bool Cancelado { get; set; }
    /// <summary>
    /// Strings here start empty rather than null, so a new order can be read without null checks.
    /// </summary>
    public string FormaPago { get; set; } = "";
    public string PagoEstado { get; set; } = "";
    public string PagoComprobante { get; set; } = "";
    public string MpPaymentId { get; set; } = "";
}

public class ResultadoMp
{
    public bool Ok { get; set; }
    public string Error { get; set; } = "";
    public string InitPoint { get; set; } = "";
    public string Estado { get; set; } = "";
    public bool YaPagado { get; set; }
}
