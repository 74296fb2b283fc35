using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.Domain.Dispatch;

/// <summary>Статусы заявки, видимые сотруднику на телефоне (ТЗ диспетчеру, п. 4.3/5.2).</summary>
public static class RequestStatuses
{
    /// <summary>Новая заявка.</summary>
    public const string New = "NEW";

    /// <summary>Работа по заявке начата.</summary>
    public const string InProgress = "IN_PROGRESS";

    /// <summary>Заказ полностью оформлен.</summary>
    public const string Done = "DONE";

    /// <summary>Отменена, больше взять нельзя.</summary>
    public const string Cancelled = "CANCELLED";

    /// <summary>Активная заявка — её ещё нужно взять или по ней работают.</summary>
    public static bool IsActive(string? status) => !Is(status, Done) && !Is(status, Cancelled);

    /// <summary>
    /// Statuses are compared case-insensitively after trimming, so " new" counts as New; a null
    /// status matches no constant.
    /// </summary>
    public static bool Is(string? status, string expected) =>
        string.Equals(status?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Состояния передачи заявки ответственному.</summary>
public static class AssignmentStatuses
{
    /// <summary>Передана, ответственный ещё не ответил.</summary>
    public const string Pending = "PENDING";

    /// <summary>Ответственный принял заявку.</summary>
    public const string Accepted = "ACCEPTED";

    /// <summary>Ответственный отказался.</summary>
    public const string Declined = "DECLINED";

    public static bool Is(string? value, string expected) =>
        string.Equals(value?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Правила заявки с телефона: видимость, «беру», смена статуса, черновик заказа (ТЗ п. 4.3, 5.2).
/// Чистые функции без БД, остальное сервиса поверх (ISP, DIP).
/// </summary>
public static class RequestRules
{
    /// <summary>Название статуса по-русски для карточки.</summary>
    public static string StatusTitle(string? status) => status?.Trim().ToUpperInvariant() switch
    {
        RequestStatuses.New => "Новая",
        RequestStatuses.InProgress => "В работе",
        RequestStatuses.Done => "Оформлена",
        RequestStatuses.Cancelled => "Отменена",
        _ => string.IsNullOrWhiteSpace(status) ? "Новая" : status.Trim(),
    };

    /// <summary>
    /// Название состояния передачи для карточки и ленты телефона.
    /// </summary>
    public static string AssignmentTitle(string? assignmentStatus) =>
        assignmentStatus?.Trim().ToUpperInvariant() switch
        {
            AssignmentStatuses.Pending => "Передана, ждёт ответа",
            AssignmentStatuses.Accepted => "Принята",
            AssignmentStatuses.Declined => "Отказ, вернулась в общий пул",
            _ => string.Empty,
        };

    /// <summary>Кому назначена заявка.</summary>
    public static string AssigneeTitle(OrderRequestRecord request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!string.IsNullOrWhiteSpace(request.AssignedToName))
        {
            return request.AssignedToName.Trim();
        }
        // An id with no name still reads as assigned, so a request with an assignee never shows as
        // free.
        return string.IsNullOrWhiteSpace(request.AssignedToId) ? "Свободна" : "Назначена";
    }

    /// <summary>
    /// Какие заявки роли видны.
    /// Диспетчер/руководитель видят все заявки в системе.
    /// Сотрудники видят активные свободные и свои, работник только свои активные (ТЗ п. 4.3).
    /// </summary>
    /// <param name="currentUserId">
    /// Идентификатор пользователя из claim входа.
    /// </param>
    public static IReadOnlyList<OrderRequestRecord> Visible(
        IEnumerable<OrderRequestRecord> requests, UserRole role, string? currentUserId) => role switch
        {
            UserRole.Admin or UserRole.Manager => [.. requests],
            UserRole.Employee => [.. requests.Where(request =>
                RequestStatuses.IsActive(request.Status)
                && (string.IsNullOrWhiteSpace(request.AssignedToId) || IsMine(request, currentUserId)))],
            UserRole.Worker => [.. requests.Where(request =>
                RequestStatuses.IsActive(request.Status) && IsMine(request, currentUserId))],
            _ => [],
        };

    /// <summary>Поиск по звонившему: имя, телефон, источник, адрес (ТЗ п. 11).</summary>
    public static IReadOnlyList<OrderRequestRecord> Search(
        IEnumerable<OrderRequestRecord> requests, string? query)
    {
        var needle = (query ?? string.Empty).Trim();
        if (needle.Length == 0)
        {
            return [.. requests];
        }
        var lower = needle.ToLowerInvariant();
        // The phone number is matched against the trimmed query as typed and case-sensitive, while
        // name, source and address use the lowercased query; a blank query returns every request
        // unfiltered.
        return
        [
            .. requests.Where(request =>
                Contains(request.ClientName, lower)
                || (request.ClientPhone ?? string.Empty).Contains(needle, StringComparison.Ordinal)
                || Contains(request.Source, lower)
                || Contains(request.Address, lower)),
        ];
    }

    /// <summary>Видимые заявки с поиском: то, что показывает главный экран телефона.</summary>
    public static IReadOnlyList<OrderRequestRecord> Apply(
        IEnumerable<OrderRequestRecord> requests, UserRole role, string? currentUserId, string? query = null) =>
        [.. Search(Visible(requests, role, currentUserId), query).OrderByDescending(request => request.CreatedAt).ThenByDescending(request => request.Id)];

    /// <summary>
    /// Показывать ли кнопку «Взять»: заявка новая и ещё не принята; руководству — всегда,
    /// сотруднику — если заявка свободна или назначена ему.
    /// </summary>
    public static bool CanTake(OrderRequestRecord request, UserRole role, string? currentUserId = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!RequestStatuses.Is(request.Status, RequestStatuses.New))
        {
            return false;
        }
        // An accepted request has already been taken, so the button is hidden even from Admin and
        // Manager; a Declined or Pending assignment still allows taking.
        if (AssignmentStatuses.Is(request.AssignmentStatus, AssignmentStatuses.Accepted))
        {
            return false;
        }
        return role switch
        {
            UserRole.Admin or UserRole.Manager => true,
            UserRole.Employee => string.IsNullOrWhiteSpace(request.AssignedToId) || IsMine(request, currentUserId),
            _ => false,
        };
    }

    /// <summary>
    /// Взять заявку (ТЗ п. 4.3, 5.2): свободная достаётся взявшему, назначенная остаётся за ответственным;
    /// назначение считается принятым.
    /// </summary>
    public static OrderRequestRecord Take(OrderRequestRecord request, string userId, string userName, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(request);
        var own = string.IsNullOrWhiteSpace(request.AssignedToId);
        // A free request goes to the taker; an assigned one keeps its assignee and only borrows
        // the taker's name when no name is stored. Either way the status stays New and the
        // assignment becomes Accepted, which is what CanStartWork requires.
        return request with
        {
            Status = RequestStatuses.New,
            AssignedToId = own ? userId : request.AssignedToId,
            AssignedToName = own ? userName : string.IsNullOrWhiteSpace(request.AssignedToName) ? userName : request.AssignedToName,
            AssignmentStatus = AssignmentStatuses.Accepted,
            AssignmentUpdatedAt = now,
            UpdatedAt = now,
        };
    }

    /// <summary>Начать работу по карточке можно только после принятия назначения.</summary>
    public static bool CanStartWork(OrderRequestRecord request, UserRole role, string? currentUserId = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!RequestStatuses.Is(request.Status, RequestStatuses.New))
        {
            return false;
        }
        if (!AssignmentStatuses.Is(request.AssignmentStatus, AssignmentStatuses.Accepted))
        {
            return false;
        }
        return role switch
        {
            UserRole.Admin or UserRole.Manager => true,
            UserRole.Employee => IsMine(request, currentUserId),
            _ => false,
        };
    }

    /// <summary>Перевод принятой карточки в работу.</summary>
    public static OrderRequestRecord StartWork(OrderRequestRecord request, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(request);
        return request with
        {
            Status = RequestStatuses.InProgress,
            AssignmentStatus = AssignmentStatuses.Accepted,
            AssignmentUpdatedAt = now,
            UpdatedAt = now,
        };
    }

    /// <summary>Показывать ли «Отказаться»: ответственный ждёт согласия и это его карточка.</summary>
    public static bool CanDecline(OrderRequestRecord request, UserRole role, string? currentUserId = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!RequestStatuses.Is(request.Status, RequestStatuses.New))
        {
            return false;
        }
        // Only a Pending assignment can be declined; once accepted, the request can leave the
        // assignee only through reassignment.
        if (!AssignmentStatuses.Is(request.AssignmentStatus, AssignmentStatuses.Pending))
        {
            return false;
        }
        return role switch
        {
            UserRole.Admin or UserRole.Manager => true,
            UserRole.Employee => IsMine(request, currentUserId),
            _ => false,
        };
    }

    /// <summary>Отказ уносит карточку обратно в общий пул и запоминает причину и момент.</summary>
    public static OrderRequestRecord Decline(OrderRequestRecord request, string? comment, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(request);
        return request with
        {
            Status = RequestStatuses.New,
            AssignedToId = string.Empty,
            AssignedToName = null,
            AssignmentStatus = AssignmentStatuses.Declined,
            AssignmentComment = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim(),
            AssignmentUpdatedAt = now,
            UpdatedAt = now,
        };
    }

    /// <summary>Назначать карточку может диспетчер и руководитель, пока заявка новая или в работе.</summary>
    public static bool CanAssign(OrderRequestRecord request, UserRole role)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (role != UserRole.Admin && role != UserRole.Manager)
        {
            return false;
        }
        // Done and Cancelled requests can never be reassigned. Assigning an InProgress request
        // puts it back to New with a Pending assignment, so the new assignee has to accept before
        // work can resume.
        return RequestStatuses.Is(request.Status, RequestStatuses.New)
            || RequestStatuses.Is(request.Status, RequestStatuses.InProgress);
    }

    /// <summary>Назначение ответственного: карточка снова новая и ждёт его согласия.</summary>
    public static OrderRequestRecord Assign(
        OrderRequestRecord request, string assigneeId, string? assigneeName, string? assignedById, string? assignedByName,
        string? comment, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(assigneeId);
        // Only the assignee id and name are trimmed; the assigner's id and name are stored exactly
        // as passed.
        return request with
        {
            Status = RequestStatuses.New,
            AssignedToId = assigneeId.Trim(),
            AssignedToName = string.IsNullOrWhiteSpace(assigneeName) ? null : assigneeName.Trim(),
            AssignedById = assignedById,
            AssignedByName = assignedByName,
            AssignmentStatus = AssignmentStatuses.Pending,
            AssignmentComment = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim(),
            AssignmentUpdatedAt = now,
            UpdatedAt = now,
        };
    }

    /// <summary>
    /// Заказ из заявки можно создать только когда работа идёт и черновика ещё нет:
    /// повторное нажатие дало бы второй заказ по одному звонку.
    /// </summary>
    public static bool CanCreateOrder(OrderRequestRecord request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // "is not > 0" treats a null, zero or negative OrderId as "no draft yet", so only a
        // positive id blocks a second order from the same call.
        return request.OrderId is not > 0 && RequestStatuses.Is(request.Status, RequestStatuses.InProgress);
    }

    /// <summary>Дата поступления для карточки: бизнес-время центра (ТЗ п. 3.2).</summary>
    public static string CreatedTitle(OrderRequestRecord request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A default CreatedAt means the value was never set and shows as an empty string rather
        // than the year 0001; otherwise it is converted to business time first, e.g. "05.03.2024
        // 14:07".
        return request.CreatedAt == default
            ? string.Empty
            : BusinessTime.ToBusiness(request.CreatedAt).ToString("dd.MM.yyyy HH:mm");
    }

    /// <summary>
    /// Только прямой id пользователя из claim входа: совпадение по имени или логину не засчитывается.
    /// </summary>
    private static bool IsMine(OrderRequestRecord request, string? currentUserId)
    {
        // A blank current user id never matches, so a blank AssignedToId is not read as "mine";
        // the stored id is trimmed, but the claim value is compared exactly, case-sensitive.
        return !string.IsNullOrWhiteSpace(currentUserId)
            && string.Equals(request.AssignedToId?.Trim(), currentUserId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Lowercasing both sides and then using an ordinal comparison gives a case-insensitive
    /// substring match for Cyrillic text as well.
    /// </summary>
    private static bool Contains(string? value, string lowerQuery) =>
        (value ?? string.Empty).ToLowerInvariant().Contains(lowerQuery, StringComparison.Ordinal);
}
