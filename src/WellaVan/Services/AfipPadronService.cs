/*
 * Declares an empty service class with no members.
 */
namespace WellaVan.Services;

public class AfipPadronService
{
}
