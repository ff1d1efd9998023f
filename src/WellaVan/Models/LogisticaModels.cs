/*
 * Data shapes for order logistics: a token-only request to invoice, a token-only request to list
 * orders, and a request that fetches one order by its Pedido identifier, returned as a header plus
 * detail lines. Every response carries Result and Mensaje beside its payload. The numeric and date
 * fields are nullable, so missing values stay null instead of defaulting to zero.
 */
namespace WellaVan.Models
{
    public class LogisticaFacturarRequest
    {
        /// <summary>
        /// Token is the only field, so nothing in this request selects particular orders.
        /// </summary>
        public string Token { get; set; }
    }

    public class LogisticaFacturarResponse
    {
        public string Result { get; set; }
        public string Mensaje { get; set; }
    }

    public class LogisticaListarRequest
    {
        public string Token { get; set; }
    }

    public class LogisticaListarPedidosResponsePedido
    {
        public string Tipo { get; set; }
        public string Pedido { get; set; }
        public string Boleto { get; set; }
        /// <summary>
        /// Fecha and the money fields are nullable, so callers must handle null before doing
        /// arithmetic or formatting.
        /// </summary>
        public DateTime? Fecha { get; set; }
        public string Cliente { get; set; }
        public decimal? Subtotal { get; set; }
        public decimal? Impuesto { get; set; }
        public decimal? Total { get; set; }
        public decimal? Pendiente { get; set; }
        public string Facturado { get; set; }
    }

    public class LogisticaListarPedidosResponse
    {
        public string Result { get; set; }
        public string Mensaje { get; set; }
        public List<LogisticaListarPedidosResponsePedido> Pedidos { get; set; }
    }

    public class LogisticaObtenerPedidoRequest
    {
        public string Token { get; set; }
        /// <summary>
        /// Pedido is a string, matching LogisticaListarPedidosResponsePedido.Pedido, so a listed
        /// order's value can be passed straight into this request.
        /// </summary>
        public string Pedido { get; set; }
    }

    public class LogisticaObtenerPedidoResponseEncabezado
    {
        public decimal? Subtotal { get; set; }
        public decimal? Impuesto { get; set; }
        public decimal? Total { get; set; }
        public decimal? Pendiente { get; set; }
        public string Observaciones { get; set; }
        public string Ordenado { get; set; }
        public string Camion { get; set; }
        public string Proveedor { get; set; }
        public DateTime? Fecha { get; set; }
        public string Usuario { get; set; }
        public string Estado { get; set; }
        public string Sitio { get; set; }
    }

    public class LogisticaObtenerPedidoResponseDetalle
    {
        public string Articulo { get; set; }
        /// <summary>
        /// Pedido is a decimal? here, unlike the string Pedido in the request and listing types, so
        /// the two are not assignable to each other.
        /// </summary>
        public decimal? Pedido { get; set; }
        public string Um { get; set; }
        public string Tipo { get; set; }
        public string Descripcion { get; set; }
        public string Bodega { get; set; }
        public string Localizacion { get; set; }
        public decimal? Cantidad { get; set; }
        public decimal? Cosecha { get; set; }
        public decimal? Precio { get; set; }
        public decimal? Despachados { get; set; }
    }

    public class LogisticaObtenerPedidoResponse
    {
        public string Result { get; set; }
        public string Mensaje { get; set; }
        /// <summary>
        /// Encabezado and Detalles have no initializers, so each is null unless assigned.
        /// </summary>
        public LogisticaObtenerPedidoResponseEncabezado Encabezado { get; set; }
        public List<LogisticaObtenerPedidoResponseDetalle> Detalles { get; set; }
    }
}
