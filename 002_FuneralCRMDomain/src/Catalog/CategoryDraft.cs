/*
 * Immutable input for creating or editing a catalog category.
 */
namespace FuneralCRM.Domain.Catalog;

public sealed record CategoryDraft(long? Id, string Name, long SortOrder = 0);
