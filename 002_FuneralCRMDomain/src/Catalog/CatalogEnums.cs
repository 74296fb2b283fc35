namespace FuneralCRM.Domain.Catalog;

/// <summary>
/// Sort and style orders are listed in display order.
/// </summary>
public enum CatalogCardStyle { Hero, Feature, Wide, Half, Compact }
public enum ProductSort { PriceDesc, PriceAsc, NameAsc }
public enum CoverOwner { Product, Category, Subcategory }
