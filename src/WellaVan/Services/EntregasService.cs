/*
 * Declares EntregasService, a class with no fields or methods.
 */
namespace WellaVan.Services;

public class EntregasService
{
}
