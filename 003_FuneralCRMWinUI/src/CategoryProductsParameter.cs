using FuneralCRM.Application.Authentication;

namespace FuneralCRM.WinUI;

/// <summary>Opens the products of one catalog category for the signed-in session.</summary>
public sealed record CategoryProductsParameter(AuthSession Session, long CategoryId);
