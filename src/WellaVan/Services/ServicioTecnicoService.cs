/*
 * Declares ServicioTecnicoService in WellaVan.Services as a public class with no members.
 */
namespace WellaVan.Services;

public class ServicioTecnicoService
{
}
