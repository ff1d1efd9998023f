/*
 * Declares OrganizadorService, a class with no fields or methods.
 */
namespace WellaVan.Services;

public class OrganizadorService
{
}
