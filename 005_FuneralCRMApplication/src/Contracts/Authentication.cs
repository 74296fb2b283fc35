using System.Text.Json.Serialization;

namespace FuneralCRM.Contracts.Authentication;

/// <summary>Identity Toolkit's password sign-in request.</summary>
public sealed record FirebasePasswordSignInRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("returnSecureToken")] bool ReturnSecureToken);

/// <summary>Identity Toolkit's answer to a password sign-in; ExpiresIn is in seconds, as text.</summary>
public sealed record FirebasePasswordSignInResponse(
    [property: JsonPropertyName("localId")] string LocalId,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("idToken")] string IdToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("expiresIn")] string? ExpiresIn = null);

/// <summary>
/// A user's profile document (users/{uid}). Phones holds every number on the staff card; Phone is
/// the one calls go to.
/// </summary>
public sealed record UserProfileDocument(
    string UserId,
    string? Name,
    string? Email,
    string? Role,
    string? Phone,
    bool IsActive,
    IReadOnlyList<string> Phones);
