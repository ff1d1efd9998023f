/*
 * Plain data shapes with no logic. ComprobanteDTO carries header values plus three lists: items of
 * ComprobanteItemDTO, payments of ComprobantePagoDTO and associated entries of
 * ComprobanteAsociadoDTO. PedirCaeDTO pairs an NCom with a FacId. Most fields start with a
 * default, so a sender that leaves them out gets those values. The lists start empty rather than
 * null, so code can iterate them without a null check unless a sender explicitly sends null.
 */
namespace ObvoDex.Models;

public class ComprobanteItemDTO
{
    public string Descripcion { get; set; } = "";
    public int IdProducto { get; set; }
    public decimal Cantidad { get; set; }
    public decimal PrecioUnitario { get; set; }
    /// <summary>
    /// IvaPorce defaults to 21 rather than 0, while the two discount fields default to 0.
    /// </summary>
    public decimal IvaPorce { get; set; } = 21;
    public decimal DescuentoPorce { get; set; } = 0;
    public decimal DescuentoCantidad { get; set; } = 0;
    public string UnidadMedida { get; set; } = "";
    public int Deposito { get; set; } = 0;
    public decimal Costo { get; set; } = 0;
}

public class ComprobantePagoDTO
{
    public string Elemento { get; set; } = "";
    public string Detalle { get; set; } = "";
    public string Talon { get; set; } = "";
    public decimal Monto { get; set; }
    /// <summary>
    /// Fecha has no initializer and stays null when not supplied, unlike the other strings of this
    /// class.
    /// </summary>
    public string Fecha { get; set; }
    public int MedioDePagoId { get; set; }
    public decimal MontoBase { get; set; }
    public int PlanId { get; set; } = 0;
    public int ProductoId { get; set; } = 0;
}

public class ComprobanteAsociadoDTO
{
    public string TipoAsoc { get; set; } = "";
    public int ComprobanteAsoc { get; set; }
    public string FechaAsoc { get; set; }
    public string PdvAsoc { get; set; } = "";
    public string NumeroAsoc { get; set; } = "";
    public string CuitAsoc { get; set; }
    /// <summary>
    /// Nullable, and null by default, so an associated entry can carry no IdFacAsoc at all.
    /// </summary>
    public long? IdFacAsoc { get; set; } = null;
}

public class ComprobanteDTO
{
    public int NCom { get; set; } = 0;
    public string Letra { get; set; } = "B";
    public decimal DescuentoPorce { get; set; } = 0;
    public string IdCliente { get; set; } = "";
    public string IdVendedor { get; set; } = "0000000";
    public int Concepto { get; set; } = 1;
    public string Moneda { get; set; } = "PES";
    public decimal Cambio { get; set; } = 1;
    public int Transporte { get; set; } = 0;
    public int Bultos { get; set; } = 0;
    public bool Pendiente { get; set; } = false;

    public List<ComprobanteItemDTO> Items { get; set; } = [];
    public List<ComprobantePagoDTO> Pagos { get; set; } = [];
    public List<ComprobanteAsociadoDTO> ComprobantesAsociados { get; set; } = [];
}

public class PedirCaeDTO
{
    public int NCom { get; set; }
    public long FacId { get; set; }
}
