/*
 * String constants for the two catalog item kinds, material and service.
 */
namespace ZalriTia.Models;

public static class CatalogItemTypes
{
    public const string Material = "Material";
    public const string Service = "Dienstleistung";
}
