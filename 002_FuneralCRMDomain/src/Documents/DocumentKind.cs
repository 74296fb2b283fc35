namespace FuneralCRM.Domain.Documents;

/// <summary>The three document kinds generated for an order.</summary>
public enum DocumentKind { Contract, Invoice, CompletionAct }
