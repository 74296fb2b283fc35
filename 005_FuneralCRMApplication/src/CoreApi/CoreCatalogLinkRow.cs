/*
 * Plain data row describing a catalog link: family, ids, parent and name.
 */
namespace FuneralCRM.Application.CoreApi;

public sealed record CoreCatalogLinkRow(
  CoreCatalogFamily Family,
  string Id,
  string ProductId,
  string ParentId,
  string Name
);
