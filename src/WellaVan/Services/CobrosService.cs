/*
 * Declares value-only data types nested in the service: a client due for collection with its
 * credits, a payment method, a collection request with its payment lines, the collection result,
 * and a collection record pending settlement. None of them has behavior.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace WellaVan.Services;

public partial class CobrosService
{
    public partial class ClienteACobrarDto
    {
        /// <summary>
        /// String properties start as empty strings, so a new instance returns "" rather than null
        /// for them.
        /// </summary>
        public string CodigoCliente { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string Domicilio { get; set; } = "";
        public string Localidad { get; set; } = "";
        public string Precelular { get; set; } = "";
        public string Celular { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so callers can add credits without a null check.
        /// </summary>
        public List<CreditoACobrarDto> Creditos { get; set; } = new();
        public bool Postergado { get; set; }
        public int PromesasIncumplidas { get; set; }
    }

    public class CreditoACobrarDto { }

    public class MedioDePagoCobroDto
    {
        public int Id { get; set; }
        public string Descrip { get; set; } = "";
    }

    public class CobroPagoDto
    {
        public int MedioDePagoId { get; set; }
        public decimal Monto { get; set; }
    }

    public class CobroRequest
    {
        public int FacId { get; set; }
        public string Uuid { get; set; } = "";
        public string CodigoCliente { get; set; } = "";
        public string Vendedor { get; set; } = "";
        public string FechaCobro { get; set; } = "";
        public bool Offline { get; set; }
        public bool CobrarRecargo { get; set; }
        public decimal Recargo { get; set; }
        /// <summary>
        /// Starts empty; one request can hold several payment lines, each pairing a payment method
        /// id with an amount.
        /// </summary>
        public List<CobroPagoDto> Pagos { get; set; } = new();
    }

    public class CobroResultado
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Has no initializer, unlike the other strings, so it stays null until assigned.
        /// </summary>
        public string Error { get; set; }
        public bool Duplicado { get; set; }
        public string Numero { get; set; } = "";
        public string Mensaje { get; set; } = "";
        public int ReciboId { get; set; }
        public decimal Total { get; set; }
        public string Precelular { get; set; } = "";
        public string Celular { get; set; } = "";
        /// <summary>
        /// Holds DateTime.MinValue unless assigned.
        /// </summary>
        public System.DateTime Fecha { get; set; }
    }

    public class CobroPendienteRendicionDto
    {
        public int Id { get; set; }
        public int ReciboId { get; set; }
        public string Numero { get; set; } = "";
        public System.DateTime Fecha { get; set; }
        public string Hora { get; set; } = "";
        public string CodigoCliente { get; set; } = "";
        public string Cliente { get; set; } = "";
        public decimal Monto { get; set; }
        /// <summary>
        /// Holds the payment methods as one string rather than a list.
        /// </summary>
        public string Medios { get; set; } = "";
        public bool Offline { get; set; }
    }
}
