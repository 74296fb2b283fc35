namespace FuneralCRM.Application.Stock;

using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Staff;
using FuneralCRM.Domain.Stock;

/// <summary>Which data path a screen is: the production one or the chosen Core UAT profile.</summary>
public enum StockBackend { Firestore, CoreApi }
