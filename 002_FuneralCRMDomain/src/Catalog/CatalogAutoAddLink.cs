namespace FuneralCRM.Domain.Catalog;

/// <summary>
/// Связка «при выборе ведущего товара автоматически добавляется дочерний».
/// Соответствует таблице <c>catalog_auto_add</c>.
/// </summary>
public sealed record CatalogAutoAddLink(
    /// <summary>id ведущего товара.</summary>
    long HostProductId,

    /// <summary>id товара, который автоматически добавляется при выборе ведущего.</summary>
    long ChildProductId,

    /// <summary>Количество добавляемого дочернего товара.</summary>
    long Quantity);
