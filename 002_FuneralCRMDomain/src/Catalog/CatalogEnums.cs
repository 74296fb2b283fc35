/*
 * Enumerations for product sort orders and for what a cover belongs to.
 */
namespace FuneralCRM.Domain.Catalog;

public enum ProductSort { PriceDesc, PriceAsc, NameAsc }
public enum CoverOwner { Product, Category, Subcategory }
