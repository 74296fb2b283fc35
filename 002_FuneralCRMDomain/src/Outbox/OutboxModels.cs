using System.Globalization;

namespace FuneralCRM.Domain.Outbox;

/// <summary>Storage-agnostic type of a queued action. String constants: trivially serialized and evolved.</summary>
public static class OutboxTypes
{
    public const string OrderUpload = "ORDER_UPLOAD";
    public const string OrderStatus = "ORDER_STATUS";
    public const string PaymentUpload = "PAYMENT_UPLOAD";
    public const string PaymentDelete = "PAYMENT_DELETE";
    public const string StockMove = "STOCK_MOVE";
    public const string StockSet = "STOCK_SET";
    public const string OrderDelete = "ORDER_DELETE";
    public const string TaskUpload = "TASK_UPLOAD";
    public const string TaskStatus = "TASK_STATUS";
    public const string TaskDelete = "TASK_DELETE";
    public const string ProfileUpdate = "PROFILE_UPDATE";
    public const string RequestUpload = "REQUEST_UPLOAD";
    public const string CemeteryUpload = "CEMETERY_UPLOAD";
    public const string SalaryRecordUpload = "SALARY_RECORD_UPLOAD";
    public const string SalaryConfigUpload = "SALARY_CONFIG_UPLOAD";
    public const string StaffSalarySettingsUpload = "STAFF_SALARY_SETTINGS_UPLOAD";
    public const string PenaltyReasonUpload = "PENALTY_REASON_UPLOAD";
    public const string ContactUpsert = "CONTACT_UPSERT";

    // Для писем в Telegram. Они ставятся в очередь точно так же, как данные в
    // облако, и уходят по отдельному каналу.
    public const string TelegramMessage = "TELEGRAM_MESSAGE";
    /// <summary>
    /// The stored value is "PDF", not the constant's name. Changing it would orphan documents that
    /// are already queued.
    /// </summary>
    public const string TelegramDocument = "PDF";

    // Каждый следующий ПОЛНЫЙ снимок сущности делает предыдущий незачем доставлять:
    // достаточно итогового положения, а не каждого промежуточного.
    public static bool Supersedes(string type) => type is OrderUpload or PaymentUpload
        or ProfileUpdate or RequestUpload or ContactUpsert
        or StockSet or StockMove or TaskUpload or CemeteryUpload or SalaryRecordUpload or SalaryConfigUpload or StaffSalarySettingsUpload
        or PenaltyReasonUpload;

    /// <summary>
    /// Сущность, к которой относится операция: ключ вида «вид:id».
    /// </summary>
    public static string Aggregate(OutboxOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Both stock kinds carry the product id in the body, not in AggregateId. Keying them by
        // product makes a set and a move for the same product collide, so one can replace the
        // other.
        if (operation.Type is StockSet or StockMove)
        {
            var product = ProductOf(operation);
            // When the body can't be read or has no product id, the key falls back to the generic
            // "type:id" form below. Stock operations then only match others of the same type and
            // AggregateId.
            if (product is not null) return $"stock:{product.Value.ToString(CultureInfo.InvariantCulture)}";
        }
        return operation.Type switch
        {
            OrderUpload or OrderStatus or OrderDelete => $"order:{operation.AggregateId}",
            PaymentUpload or PaymentDelete => $"payment:{operation.AggregateId}",
            TaskUpload or TaskStatus or TaskDelete => $"task:{operation.AggregateId}",
            RequestUpload => $"request:{operation.AggregateId}",
            CemeteryUpload => $"cemetery:{operation.AggregateId}",
            SalaryRecordUpload => $"salary:{operation.AggregateId}",
            SalaryConfigUpload => $"salary-config:{operation.AggregateId}",
            StaffSalarySettingsUpload => $"salary-staff:{operation.AggregateId}",
            PenaltyReasonUpload => $"penalty-reason:{operation.AggregateId}",
            ContactUpsert => $"contact:{operation.AggregateId}",
            TelegramMessage or TelegramDocument => $"telegram:{operation.AggregateId}",
            ProfileUpdate => $"profile:{operation.AggregateId}",
            _ => $"{operation.Type}:{operation.AggregateId}"
        };
    }

    /// <summary>Id изделия из тела операции: остаток правят двумя видами, и оба — об одном изделии.</summary>
    private static long? ProductOf(OutboxOperation operation) => operation.Type switch
    {
        StockSet => OutboxPayloadJson.TryDeserialize<StockSetPayload>(operation.PayloadJson)?.ProductId,
        StockMove => OutboxPayloadJson.TryDeserialize<StockMovePayload>(operation.PayloadJson)?.ProductId,
        _ => null
    };

    /// <summary>В какой канал уходит операция. Иначе всё ставит в один — и медленная Telegram-отправка держала бы очередь данных.</summary>
    public static OutboxChannel Channel(string type) => type is TelegramMessage or TelegramDocument
        or "TEXT" or "PHOTO"
        ? OutboxChannel.Telegram
        : OutboxChannel.Data;
}

/// <summary>A queued action. Value object: state changes are performed via <see cref="OutboxQueueService"/>.</summary>
public sealed record OutboxOperation(
    string OperationId,
    string Type,
    string AggregateId,
    string DeviceId,
    string UserId,
    long CreatedAt,
    long Sequence,
    string PayloadJson,
    OutboxStatus Status,
    int Attempts,
    long UpdatedAt,
    long? NextAttemptAt = null,
    long? LeaseUntil = null,
    string? LastError = null,
    bool Blocked = false,
    long? BaseVersion = null);

/// <summary>
/// The client's outbox as a whole: the operations in creation order and the last <see cref="LastSequence"/>
/// issued from it, for immutable modification.
/// </summary>
public sealed record OutboxQueue(
    int SchemaVersion,
    long LastSequence,
    IReadOnlyList<OutboxOperation> Operations)
{
    /// <summary>
    /// Queues saved under another schema version need this value to be told apart. Raise it
    /// whenever the stored shape changes.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// The sequence starts at 0, so the first issued operation can be numbered 1.
    /// </summary>
    public static OutboxQueue Empty { get; } = new(CurrentSchemaVersion, 0, Array.Empty<OutboxOperation>());
}

/// <summary>Number of operations by category. <see cref="Waiting"/> counts both pending and sending ones.</summary>
public sealed record OutboxCounters(int Pending, int Sending, int Sent, int Failed, int Blocked)
{
    public int Waiting => Pending + Sending;
}

/// <summary>Fixed parameters. They must match between <see cref="OutboxQueueService"/> and the outbox loop.</summary>
public static class OutboxRules
{
    /// <summary>Lease longer than the request timeout.</summary>
    public static readonly TimeSpan Lease = TimeSpan.FromMinutes(2);

    /// <summary>The previous dispatcher is considered hung if there's no progress within this time.</summary>
    public static readonly TimeSpan DispatchInterval = TimeSpan.FromMinutes(2);

    /// <summary>A request to the service won't delay the dispatcher for longer than this.</summary>
    public static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(45);

    /// <summary>For how long sent operations stay visible before disappearing from the list.</summary>
    public static readonly TimeSpan SentRetention = TimeSpan.FromDays(7);

    /// <summary>Dispatch limit per cycle.</summary>
    public const int MaxPendingPerCycle = 20;

    /// <summary>Limit on retrying previously failed operations per cycle.</summary>
    public const int MaxFailedPerCycle = 10;

    /// <summary>After this many attempts an operation is marked Failed.</summary>
    public const int MaxAttempts = 5;

    /// <summary>Limit on accumulated operations.</summary>
    public const int MaxOperations = 2000;

    /// <summary>
    /// Postponement after a failed attempt: 30 s, 2 min, 5 min, 15 min, then 1 h at most,
    /// and the same operation is postponed differently depending on <see cref="StableHash"/> of its id — so a mass failure
    /// doesn't wake everything at once.
    /// </summary>
    public static long NextAttemptAt(long now, int attempts, string operationId)
    {
        var schedule = new[] { 30_000L, 120_000L, 300_000L, 900_000L, 3_600_000L };
        // Attempts at zero or below map to the 30 s step, and anything past five stays at one
        // hour. So a stale or corrupt counter can never index outside the schedule.
        var baseDelay = schedule[Math.Clamp(attempts, 1, schedule.Length) - 1];
        // Example: a hash of 0 gives 0 - 20 = -20, or -0.20; a hash whose remainder is 40 gives
        // +0.20. So each delay lands within ±20 % of its base. The offset reuses
        // MaxPendingPerCycle, so changing that limit also shifts the jitter range.
        var jitter = (StableHash(operationId) % 41 - MaxPendingPerCycle) / 100d;
        return now + (long)(baseDelay * (1 + jitter));
    }

    /// <remarks>
    /// 31×h+c over all code units in order. The order is preserved —
    /// otherwise the “same operation, same delay” property is lost.
    /// </remarks>
    private static int StableHash(string value)
    {
        var hash = 17;
        foreach (var character in value)
        {
            // Overflow wraps around silently here, because the project doesn't turn on checked
            // arithmetic. Wrapping is expected and must not throw.
            hash = hash * 31 + character;
        }

        // Clearing the sign bit keeps the hash non-negative after overflow. That keeps the % 41
        // above in 0..40 and the jitter from dropping below -20 %.
        return hash & int.MaxValue;
    }
}
