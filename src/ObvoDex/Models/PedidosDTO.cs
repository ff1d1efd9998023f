/*
 * Shapes for product listings and orders. ProductoDto describes a product with lowercase property
 * names, and PedidoDTO holds an order with its PedidoItemDTO lines. Nothing is computed here, so
 * Subtotal and Total keep whatever values they are given rather than following quantity and price.
 * Lists start empty, and iva defaults to 21 like IvaPorce in ComprobanteItemDTO. PedidoDTO's
 * IdCliente is an int, while ComprobanteDTO's IdCliente is a string.
 */
using System.Text.Json.Serialization;

namespace ObvoDex.Models;

public class ProductoDto
{
    public int    codigo    { get; set; }
    public string descrip   { get; set; } = "";
    /// <summary>
    /// Only descrip_web and entregas are left out of written JSON when null; every other string
    /// starts as an empty string and is always written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? descrip_web { get; set; }
    public string rubro     { get; set; } = "";
    public string familia   { get; set; } = "";
    public string marca     { get; set; } = "";
    public string proveedor { get; set; } = "";
    public string imagen    { get; set; } = "";
    public List<string> imagenes { get; set; } = new();
    public string cuotas    { get; set; } = "";
    public decimal precio   { get; set; }
    /// <summary>
    /// stock lacks that attribute, so a null stock is written as an explicit null.
    /// </summary>
    public decimal? stock   { get; set; }
    public decimal minimo   { get; set; }
    public string codbar    { get; set; } = "";
    public decimal iva      { get; set; } = 21;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? entregas { get; set; }
    public string escalas   { get; set; } = "";
    public string promo     { get; set; } = "";
    public string combo     { get; set; } = "";
    public bool   destacado { get; set; }
    public List<string> videos { get; set; } = new();
    public decimal precio_lista { get; set; }
    public string variante_nombre   { get; set; } = "";
    public string variante_atributos { get; set; } = "";
    public string variante_valores  { get; set; } = "";
    public int  variante_grupo  { get; set; }
    public int  escala_grupo    { get; set; }
}

public class PedidoItemDTO
{
    public int    IdProducto    { get; set; }
    public string Descripcion   { get; set; } = "";
    public decimal Cantidad     { get; set; }
    public decimal PrecioUnitario { get; set; }
    public decimal Subtotal     { get; set; }
    public int    MetodoEntrega { get; set; } = 0;
}

public class PedidoDTO
{
    public int    IdCliente   { get; set; }
    public decimal Total      { get; set; }
    public string Fecha       { get; set; } = "";
    public List<PedidoItemDTO> Items { get; set; } = new();
    public string TipoUsuario  { get; set; } = "";
    public string Observaciones { get; set; } = "";
    public string FormaPago    { get; set; } = "";
}
