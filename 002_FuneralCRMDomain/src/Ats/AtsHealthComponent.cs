namespace FuneralCRM.Domain.Ats;

/// <summary>Компонент состояния телефонии.</summary>
public sealed record AtsHealthComponent(string Name, bool Ok, string Status, string? Endpoint = null);
