/*
 * Declares InformesService, a class with no fields or methods.
 */
namespace WellaVan.Services;

public class InformesService
{
}
