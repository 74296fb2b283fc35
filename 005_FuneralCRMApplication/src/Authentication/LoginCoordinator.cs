/*
 * Runs one sign-in at a time through fixed stages. It checks unp, email and password, then signs
 * in with email and password. It resolves the tenant with the first ID token, refreshes the
 * tokens, and records the tenant in the shared TenantContext. It then loads the profile,
 * optionally runs the tenant data guard, and starts post-login bootstrap with the AuthSession it
 * built. Each stage publishes a LoginState through State and StateChanged, and each expected
 * failure ends in an Error state and a LoginResult with no session. Only cancellation of the
 * caller's token escapes as an exception.
 */
namespace FuneralCRM.Application.Authentication;

public sealed class LoginCoordinator
{
    /// <summary>
    /// The error text placed in State when Unp.TryNormalize rejects unp; the outcome is
    /// ValidationFailed.
    /// </summary>
    public const string UnpValidationMessage =
        "Введите УНП организации (9 знаков)";

    public const string TenantAccessDeniedMessage =
        "Организация не найдена или у вас нет к ней доступа";

    public const string SubscriptionInactiveMessage =
        "Подписка организации неактивна";

    public const string TenantUnavailableMessage =
        "Не удалось проверить организацию. Проверьте подключение к интернету и попробуйте ещё раз";

    /// <summary>
    /// Used in two cases: when the refresh call throws, and when a refresh returns a UserId
    /// different from the sign-in LocalId.
    /// </summary>
    public const string TokenRefreshFailedMessage =
        "Не удалось получить доступ к данным организации. Попробуйте войти ещё раз";

    /// <summary>
    /// Used when the optional data guard's EnsureAsync throws; the tenant context is cleared before
    /// this state is published.
    /// </summary>
    public const string LocalDataResetFailedMessage =
        "Не удалось очистить локальные данные предыдущей организации. Попробуйте войти ещё раз";

    private readonly IAuthenticationService _authentication;
    private readonly ITenantLoginService _tenants;
    private readonly ITokenRefreshService _tokenRefresh;
    private readonly TenantContext _tenant;
    private readonly IUserProfileService _profiles;
    private readonly IPostLoginBootstrap _bootstrap;
    /// <summary>
    /// Optional: when null, the data guard step is skipped and login goes straight from building
    /// the session to bootstrap.
    /// </summary>
    private readonly TenantDataGuard? _dataGuard;
    /// <summary>
    /// Holds 0 when idle and 1 while a SignInAsync call runs. It is changed only through
    /// Interlocked, so two concurrent callers cannot both claim it.
    /// </summary>
    private int _signInInProgress;

    /// <summary>
    /// The last state passed to SetState. It starts as Initial and is left untouched by a call
    /// rejected as AlreadyInProgress.
    /// </summary>
    public LoginState State { get; private set; } = new(LoginPhase.Initial);

    public LoginCoordinator(
        IAuthenticationService authentication,
        ITenantLoginService tenants,
        ITokenRefreshService tokenRefresh,
        TenantContext tenant,
        IUserProfileService profiles,
        IPostLoginBootstrap bootstrap,
        TenantDataGuard? dataGuard = null)
    {
        _authentication = authentication
            ?? throw new ArgumentNullException(nameof(authentication));

        _tenants = tenants
            ?? throw new ArgumentNullException(nameof(tenants));

        _tokenRefresh = tokenRefresh
            ?? throw new ArgumentNullException(nameof(tokenRefresh));

        _tenant = tenant
            ?? throw new ArgumentNullException(nameof(tenant));

        _profiles = profiles
            ?? throw new ArgumentNullException(nameof(profiles));

        _bootstrap = bootstrap
            ?? throw new ArgumentNullException(nameof(bootstrap));

        _dataGuard = dataGuard;
    }

    /// <summary>
    /// Raised synchronously from SetState after State is updated. After the first await,
    /// ConfigureAwait(false) means handlers may run on a thread-pool thread rather than the
    /// caller's thread.
    /// </summary>
    public event EventHandler<LoginState>? StateChanged;

    /// <summary>
    /// Returns a LoginResult whose session is non-null only for Success. Expected failures become
    /// LoginOutcome values, while cancellation of cancellationToken is rethrown after the
    /// in-progress flag is released.
    /// </summary>
    public async Task<LoginResult> SignInAsync(
        string unp,
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        // Atomically changes the flag from 0 to 1. If the flag was already 1, another sign-in owns
        // the flow and this call returns at once. That return sits outside the try, so it never
        // resets the other call's flag.
        if (Interlocked.CompareExchange(
                ref _signInInProgress,
                1,
                0) != 0)
        {
            return new LoginResult(
                LoginOutcome.AlreadyInProgress,
                null);
        }

        try
        {
            // Null becomes empty, surrounding spaces are trimmed and letters are lower-cased
            // invariantly, so "  X@Y  " becomes "x@y". This form is sent to authentication and
            // carried in every later state.
            var normalizedEmail =
                (email ?? string.Empty)
                .Trim()
                .ToLowerInvariant();
            SetState(new LoginState(
                LoginPhase.Validating,
                normalizedEmail));

            // Checked before email and password, so when several fields are bad only the unp
            // message is shown.
            var normalizedUnp =
                Domain.Security.Unp.TryNormalize(unp);

            if (normalizedUnp is null)
            {
                SetState(new LoginState(
                    LoginPhase.Error,
                    normalizedEmail,
                    UnpValidationMessage));

                return new LoginResult(
                    LoginOutcome.ValidationFailed,
                    null);
            }

            // Tested after normalization, so an email made only of spaces fails here.
            if (string.IsNullOrWhiteSpace(normalizedEmail))
            {
                SetState(new LoginState(
                    LoginPhase.Error,
                    normalizedEmail,
                    "Введите email"));

                return new LoginResult(
                    LoginOutcome.ValidationFailed,
                    null);
            }

            // The password is not trimmed: a password made only of spaces passes this check and
            // goes to the service unchanged.
            if (string.IsNullOrEmpty(password))
            {
                SetState(new LoginState(
                    LoginPhase.Error,
                    normalizedEmail,
                    "Введите пароль"));

                return new LoginResult(
                    LoginOutcome.ValidationFailed,
                    null);
            }

            SetState(new LoginState(
                LoginPhase.Authenticating,
                normalizedEmail));

            Contracts.Authentication.FirebasePasswordSignInResponse auth;
            // Cancellation is rethrown only when the caller's own token requested it. An
            // OperationCanceledException from any other source falls into the general catch and
            // becomes AuthenticationFailed. Every later stage follows the same pattern.
            try
            {
                auth = await _authentication.SignInAsync(
                        normalizedEmail,
                        password,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                SetState(new LoginState(
                    LoginPhase.Error,
                    normalizedEmail,
                    "Не удалось войти. Проверьте email, пароль и подключение к интернету"));
                return new LoginResult(
                    LoginOutcome.AuthenticationFailed,
                    null);
            }

            SetState(new LoginState(
                LoginPhase.ResolvingTenant,
                normalizedEmail));

            // Catch order matters. Access-denied statuses map to TenantAccessDenied, and
            // FAILED_PRECONDITION maps to SubscriptionInactive. Any other exception, including a
            // TenantLoginException with another status, maps to TenantResolutionFailed.
            TenantLoginResult tenant;
            try
            {
                // Tenant resolution uses the ID token from the password sign-in; the profile load
                // and the session use the refreshed token instead.
                tenant = await _tenants.ResolveAsync(
                        normalizedUnp,
                        auth.IdToken,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (TenantLoginException denied)
                when (denied.IsAccessDenied)
            {
                SetState(new LoginState(
                    LoginPhase.Error,
                    normalizedEmail,
                    TenantAccessDeniedMessage));
                return new LoginResult(
                    LoginOutcome.TenantAccessDenied,
                    null);
            }
            catch (TenantLoginException inactive)
                when (inactive.IsSubscriptionInactive)
            {
                SetState(new LoginState(
                    LoginPhase.Error,
                    normalizedEmail,
                    SubscriptionInactiveMessage));
                return new LoginResult(
                    LoginOutcome.SubscriptionInactive,
                    null);
            }
            catch (Exception)
            {
                SetState(new LoginState(
                    LoginPhase.Error,
                    normalizedEmail,
                    TenantUnavailableMessage));
                return new LoginResult(
                    LoginOutcome.TenantResolutionFailed,
                    null);
            }

            TokenRefreshResult refreshed;
            try
            {
                // Refreshes with the sign-in refresh token; the resulting ID token, refresh token
                // and lifetime are the ones placed in the session.
                refreshed = await _tokenRefresh.RefreshAsync(
                        auth.RefreshToken,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                SetState(new LoginState(
                    LoginPhase.Error,
                    normalizedEmail,
                    TokenRefreshFailedMessage));
                return new LoginResult(
                    LoginOutcome.TokenRefreshFailed,
                    null);
            }

            // The refreshed user must match the signed-in user exactly by ordinal comparison. A
            // mismatch is reported like a refresh failure, before the tenant context is set.
            if (!string.Equals(
                    refreshed.UserId,
                    auth.LocalId,
                    StringComparison.Ordinal))
            {
                SetState(new LoginState(
                    LoginPhase.Error,
                    normalizedEmail,
                    TokenRefreshFailedMessage));
                return new LoginResult(
                    LoginOutcome.TokenRefreshFailed,
                    null);
            }

            // The shared tenant context is set only after the tenant and token checks pass; the
            // later failure paths below clear it again.
            _tenant.Set(
                tenant.TenantId,
                tenant.TenantName,
                normalizedUnp,
                tenant.Perms,
                tenant.SubscriptionStatus);

            SetState(new LoginState(
                LoginPhase.LoadingProfile,
                normalizedEmail));

            // Stays null if loading throws. The session then takes the tenant role, has no name or
            // phone, and has ProfileLoaded set to false.
            Contracts.Authentication.UserProfileDocument? profile = null;
            try
            {
                profile = await _profiles.GetAsync(
                        auth.LocalId,
                        refreshed.IdToken,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                // Уже авторизованный пользователь входит по роли из claims,
                // если общий профиль недоступен из-за сети или серверной ошибки.
            }

            // A missing profile does not block login; only a loaded profile marked inactive stops
            // it, undoing the tenant context set above.
            if (profile is not null && !profile.IsActive)
            {
                _tenant.Clear();
                SetState(new LoginState(
                    LoginPhase.Error,
                    normalizedEmail,
                    "Учетная запись отключена. Обратитесь к администратору"));
                return new LoginResult(
                    LoginOutcome.AccountDisabled,
                    null);
            }

            // The role comes from the profile when one is loaded with a non-null role, and
            // otherwise from the tenant result. Expiry is counted from now, not from when the
            // token was issued: with a 3600-second lifetime it falls one hour after this line
            // runs.
            var session = new AuthSession(
                auth.LocalId,
                auth.Email,
                refreshed.IdToken,
                refreshed.RefreshToken,
                Domain.Security.UserRoleParser.Parse(
                    profile?.Role ?? tenant.Role),
                profile?.Name,
                profile?.Phone,
                profile is not null,
                DateTimeOffset.UtcNow.Add(
                    refreshed.Lifetime),
                tenant.TenantId,
                tenant.TenantName,
                normalizedUnp,
                tenant.Perms,
                tenant.SubscriptionStatus);

            SetState(new LoginState(
                LoginPhase.StartingShell,
                normalizedEmail));

            // The guard runs with the resolved tenant id before bootstrap. If it throws, login
            // fails and the session built above is discarded.
            if (_dataGuard is not null)
            {
                try
                {
                    await _dataGuard.EnsureAsync(
                            tenant.TenantId,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Undoes the tenant context set earlier so a failed login leaves no tenant
                    // selected.
                    _tenant.Clear();
                    SetState(new LoginState(
                        LoginPhase.Error,
                        normalizedEmail,
                        LocalDataResetFailedMessage));
                    return new LoginResult(
                        LoginOutcome.LocalDataResetFailed,
                        null);
                }
            }

            // Bootstrap is started without being awaited; the Authenticated state is then
            // published and the session returned.
            _bootstrap.Start(session);

            SetState(new LoginState(
                LoginPhase.Authenticated,
                normalizedEmail));

            return new LoginResult(
                LoginOutcome.Success,
                session);
        }
        finally
        {
            // Runs on every exit, including rethrown cancellation and unexpected exceptions, so a
            // failed attempt never leaves sign-in locked.
            Interlocked.Exchange(
                ref _signInInProgress,
                0);
        }
    }

    /// <summary>
    /// State is assigned before the event fires, so a handler that reads State sees the same value
    /// it received.
    /// </summary>
    private void SetState(LoginState state)
    {
        State = state;
        StateChanged?.Invoke(this, state);
    }
}
