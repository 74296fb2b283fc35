namespace FuneralCRM.Domain.Contacts;

/// <summary>The wire values for the entity types a contact can be attached to.</summary>
public static class ContactSubjectTypes
{
    public const string Client = "client";
    public const string Order = "order";
    /// <summary>
    /// These strings are stored and sent as-is; changing one breaks matching with existing data.
    /// </summary>
    public const string Request = "request";
    /// <summary>Subject type for a contact of an order. Distinct from <see cref="Order"/>.</summary>
    public const string OrderContact = "order_contact";
}
