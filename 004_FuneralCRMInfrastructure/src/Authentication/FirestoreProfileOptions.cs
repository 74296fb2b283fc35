using FuneralCRM.Application.Authentication;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Authentication;

/// <summary>
/// The Firebase project every Firestore source addresses, scoped by the tenant context that sign-in
/// sets; the paths read the tenant at request time.
/// </summary>
public sealed record FirestoreProfileOptions(string ProjectId, TenantContext Tenant)
{
    public FirestoreTenantPaths Paths { get; } = new(ProjectId, Tenant);
}
