/*
 * Plain data shapes for four bundle operations: listing bundles with a count each, fetching one
 * bundle's items by name, saving a named bundle with its items, and searching bundles by text.
 * Every request carries a Token, and every response pairs Result and Mensaje with its payload. No
 * type holds logic; values move only through the property setters and getters.
 */
namespace WellaVan.Models
{

    public class BundleSolicitarListaRequest
    {
        public string Token { get; set; }
    }

    public class BundleSolicitarListaResponseBundle
    {
        public string Nombre { get; set; }
        /// <summary>
        /// Cantidad is an int here, while the item quantities in the other bundle types are
        /// decimal, so fractional values cannot be represented at this level.
        /// </summary>
        public int Cantidad { get; set; }
    }

    public class BundleSolicitarListaResponse
    {
        public string Result { get; set; }
        public string Mensaje { get; set; }
        /// <summary>
        /// Bundles has no initializer, so it stays null unless assigned and must be checked before
        /// iterating.
        /// </summary>
        public List<BundleSolicitarListaResponseBundle> Bundles { get; set; }
    }

    public class BundleSolicitarArticulosRequest
    {
        public string Token { get; set; }
        public string Nombre { get; set; }
    }

    public class BundleSolicitarArticulosResponseArticulo
    {
        public string Articulo { get; set; }
        /// <summary>
        /// Cantidad is a non-nullable decimal, so a value that is never set reads as 0 rather than
        /// null.
        /// </summary>
        public decimal Cantidad { get; set; }
        public string Um { get; set; }
    }

    public class BundleSolicitarArticulosResponse
    {
        public string Result { get; set; }
        public string Mensaje { get; set; }
        public string Nombre { get; set; }
        public List<BundleSolicitarArticulosResponseArticulo> Articulos { get; set; }
    }

    /// <summary>
    /// Has the same three fields and types as BundleSolicitarArticulosResponseArticulo, so a
    /// fetched item list can be copied field by field into a save request.
    /// </summary>
    public class BundleGuardarRequestArticulo
    {
        public string Articulo { get; set; }
        public decimal Cantidad { get; set; }
        public string Um { get; set; }
    }

    public class BundleGuardarRequest
    {
        public string Token { get; set; }
        public string Nombre { get; set; }
        /// <summary>
        /// Articulos is null unless assigned, so an empty list and an unset list are distinct
        /// states.
        /// </summary>
        public List<BundleGuardarRequestArticulo> Articulos { get; set; }
    }

    public class BundleGuardarResponse
    {
        public string Result { get; set; }
        public string Mensaje { get; set; }
    }

    public class BundleBuscarRequest
    {
        public string Token { get; set; }
        public string Texto { get; set; }
    }

    public class BundleBuscarResponseBundle
    {
        public string Nombre { get; set; }
    }

    public class BundleBuscarResponse
    {
        public string Result { get; set; }
        public string Mensaje { get; set; }
        public string Texto { get; set; }
        public List<BundleBuscarResponseBundle> Bundles { get; set; }
    }
}
