/*
 * Lets a requested role narrow the user's actual role but never widen it, ranking roles from Admin
 * (4) down to Worker (1), with anything else at 0.
 */
namespace FuneralCRM.Domain.Security;

public static class AcceptanceRole
{
    public const string EnvironmentVariable = "FUNERALCRM_UI_ROLE";

    private static int Width(UserRole role) => role switch
    {
        UserRole.Admin => 4,
        UserRole.Manager => 3,
        UserRole.Employee => 2,
        UserRole.Worker => 1,
        _ => 0,
    };

    public static UserRole Resolve(UserRole actual, string? requested)
    {
        if (string.IsNullOrWhiteSpace(requested)) return actual;
        var desired = UserRoleParser.Parse(requested);
        if (desired == UserRole.Unknown) return actual;
        // Example: an actual Manager (3) requesting Employee (2) gets Employee, but requesting
        // Admin (4) keeps Manager; a blank or unparseable request keeps the actual role.
        return Width(desired) <= Width(actual) ? desired : actual;
    }
}
