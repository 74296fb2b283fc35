/*
 * Turns queued offline operations into Firestore write objects and sends each operation as one
 * authenticated commit request. SendAsync picks a builder by the operation type string. Each
 * builder deserializes the payload JSON, fails permanently if it cannot, fills field dictionaries
 * and returns writes made through FirestoreWriteBuilder. SendAsync then rejects empty or oversized
 * write lists and hands the rest to CommitAsync, which posts them and sorts any failure into
 * transient or permanent. Phone numbers go through ResolvePhone: parent documents get only a mask
 * and a has-phone flag, and the number goes into a separate contacts document in the same commit.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Domain.Contacts;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;
using FuneralCRM.Infrastructure.Authentication;

namespace FuneralCRM.Infrastructure.Outbox;

/// <summary>
/// Отправка очереди офлайн-записей: перевод операций в Firestore writes и
/// атомарный commit через общий <see cref="HttpClient"/>.
/// Повтор безопасен по построению: idempotent-операции — установка значений, а
/// контролируемые движения склада повторяются через precondition «документ не
/// существует» (на FAILED_PRECONDITION считается успехом — без движения «вслепую»).
/// </summary>
public sealed class FirestoreOutboxSender : IOutboxSender
{
    /// <summary>
    /// Cap on writes per commit. SendAsync does not split a larger list. It rejects the whole
    /// operation as permanent, so every operation stays a single atomic commit.
    /// </summary>
    private const int MaxWritesPerCommit = 500;

    /// <summary>
    /// The shared client, used only by CommitAsync for the POST. This class never disposes it.
    /// </summary>
    private readonly HttpClient httpClient;
    /// <summary>
    /// Supplies Paths, which gives the commit URL, the tenant id passed to most writes, and the
    /// base that Path and DocumentPath build document names from.
    /// </summary>
    private readonly FirestoreProfileOptions options;

    /// <summary>
    /// Stores both dependencies without null checks, so a null fails only on first use in Path or
    /// CommitAsync.
    /// </summary>
    public FirestoreOutboxSender(HttpClient httpClient, FirestoreProfileOptions options)
    {
        this.httpClient = httpClient;
        this.options = options;
    }

    /// <summary>
    /// Must match the switch in SendAsync arm for arm. A type listed here but missing from the
    /// switch reaches the default arm and fails permanently. All 18 strings currently have an arm.
    /// </summary>
    public IReadOnlyCollection<string> SupportedTypes { get; } =
    [
        "ORDER_UPLOAD",
        "ORDER_STATUS",
        "PAYMENT_UPLOAD",
        "PAYMENT_DELETE",
        "STOCK_MOVE",
        "STOCK_SET",
        "ORDER_DELETE",
        "TASK_UPLOAD",
        "TASK_STATUS",
        "TASK_DELETE",
        "PROFILE_UPDATE",
        "REQUEST_UPLOAD",
        "CEMETERY_UPLOAD",
        // Расчёты с сотрудниками (одна запись зарплаты/ставки).
        "SALARY_RECORD_UPLOAD",
        "SALARY_CONFIG_UPLOAD",
        // Раздел «Зарплата» (индив. настройки / причины штрафа).
        "STAFF_SALARY_SETTINGS_UPLOAD",
        "PENALTY_REASON_UPLOAD",
        "CONTACT_UPSERT"
    ];

    /// <summary>
    /// Builds every write for the operation first, then validates the count, then commits. Nothing
    /// is sent when building or validation throws. Every failure raised here is an
    /// OutboxSendException whose kind tells the caller whether a retry can help.
    /// </summary>
    public async Task SendAsync(AuthSession session, OutboxOperation operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(operation);

        // Matching is an exact, case-sensitive string comparison. An unknown type is permanent,
        // because retrying the same queued record cannot change the result.
        List<object> writes = operation.Type switch
        {
            "ORDER_UPLOAD" => BuildOrderUpload(session, operation),
            "ORDER_STATUS" => BuildOrderStatus(operation),
            "PAYMENT_UPLOAD" => BuildPaymentUpload(operation),
            "PAYMENT_DELETE" => BuildPaymentDelete(operation),
            "STOCK_MOVE" => BuildStockMove(operation),
            "STOCK_SET" => BuildStockSet(operation),
            "ORDER_DELETE" => BuildOrderDelete(operation),
            "TASK_UPLOAD" => BuildTaskUpload(operation),
            "TASK_STATUS" => BuildTaskStatus(operation),
            "TASK_DELETE" => BuildTaskDelete(operation),
            "PROFILE_UPDATE" => BuildProfileUpdate(operation),
            "REQUEST_UPLOAD" => BuildRequestUpload(session, operation),
            "CEMETERY_UPLOAD" => BuildCemeteryUpload(operation),
            "SALARY_RECORD_UPLOAD" => BuildSalaryRecordUpload(operation),
            "SALARY_CONFIG_UPLOAD" => BuildSalaryConfigUpload(operation),
            "STAFF_SALARY_SETTINGS_UPLOAD" => BuildStaffSalarySettingsUpload(operation),
            "PENALTY_REASON_UPLOAD" => BuildPenaltyReasonUpload(operation),
            "CONTACT_UPSERT" => BuildContactUpsert(session, operation),
            _ => throw new OutboxSendException(OutboxFailureKind.Permanent, $"Неизвестный тип операции {operation.Type}")
        };

        // Guards against sending an empty commit. The result is permanent because the payload
        // itself is empty.
        if (writes.Count == 0)
        {
            throw new OutboxSendException(OutboxFailureKind.Permanent, "Операция не содержит данных для отправки.");
        }

        // Example: an ORDER_UPLOAD with 1 order, 300 items and 200 contacts with phones gives 1 +
        // 300 + 200 + 200 = 701 writes. That is above 500, so it fails permanently instead of
        // being committed in parts.
        if (writes.Count > MaxWritesPerCommit)
        {
            throw new OutboxSendException(
                OutboxFailureKind.Permanent,
                $"Операция содержит {writes.Count} записей при пределе {MaxWritesPerCommit}.");
        }

        // Only STOCK_MOVE builds a CreateOnce write with a must-not-exist precondition. That makes
        // it the only type for which a FAILED_PRECONDITION reply can mean that an earlier attempt
        // already committed.
        var replayable = operation.Type == "STOCK_MOVE";
        await CommitAsync(writes, session.IdToken, replayable, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Output order: the order document, then the client's contact card if any, then one document
    /// per item, then each order contact followed by its card, then tombstones for removed items
    /// and then removed contacts.
    /// </summary>
    private List<object> BuildOrderUpload(AuthSession session, OutboxOperation operation)
    {
        // TryDeserialize yields null for unreadable JSON. Retrying the same payload would fail
        // again, so this is marked permanent.
        OrderUploadPayload payload = OutboxPayloadJson.TryDeserialize<OrderUploadPayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные заказа в очереди.");

        var writes = new List<object>();

        // Телефоны — только отдельной карточкой в contacts;
        // сам телефон никогда не попадает в тело заказа/контакта.
        var fields = ContactCardRules.StripForbiddenPhoneKeys(payload.Order
            .ToDictionary(pair => pair.Key, pair => Unwrap(pair.Value))!);
        // Set after stripping and unwrapping, so these values override any "id" or "deleted" keys
        // that came in the payload's order dictionary.
        fields["id"] = payload.OrderId;
        fields["deleted"] = false;

        (object? contactWrite, string? phoneMasked, bool? hasPhone) =
            ResolvePhone(session.UserId, "order", payload.OrderId.ToString(CultureInfo.InvariantCulture), payload.ClientPhone);
        // Both keys are added only when ResolvePhone produced them. With a blank or unparsable
        // phone, neither key appears in fields.
        if (phoneMasked is not null)
        {
            fields["phoneMasked"] = phoneMasked;
        }
        if (hasPhone is not null)
        {
            fields["hasPhone"] = hasPhone;
        }

        // The order document is added before its contact card, so the card is never committed
        // without its order.
        writes.Add(FirestoreWriteBuilder.Update(Path("orders", payload.OrderId), fields, options.Paths.TenantId, replayIsIdempotent: true));
        if (contactWrite is not null)
        {
            writes.Add(contactWrite);
        }

        // One document per item, keyed by item.Id. The item's own OrderId is written as given and
        // is not checked against payload.OrderId. The cover value goes under both coverUrl and
        // coverUri.
        foreach (OrderItemPayload item in payload.Items)
        {
            writes.Add(FirestoreWriteBuilder.Update(
                Path("order_items", item.Id),
                new Dictionary<string, object?>
                {
                    ["id"] = item.Id,
                    ["orderId"] = item.OrderId,
                    ["productId"] = item.ProductId,
                    ["name"] = item.Name,
                    ["unitPrice"] = item.UnitPrice,
                    ["unitCost"] = item.UnitCost,
                    ["qty"] = item.Qty,
                    ["unit"] = item.Unit,
                    ["coverUrl"] = item.CoverUrl,
                    ["coverUri"] = item.CoverUrl,
                    ["note"] = item.Note,
                    ["deleted"] = false
                },
                options.Paths.TenantId,
                replayIsIdempotent: true));
        }

        // Each order contact gets its own phone resolution with subject type "order_contact", so
        // each contact with a real number adds a second write for its card.
        foreach (OrderContactPayload contact in payload.Contacts)
        {
            (object? contactCardWrite, string? contactPhoneMasked, bool? contactHasPhone) =
                ResolvePhone(session.UserId, "order_contact", contact.Id.ToString(CultureInfo.InvariantCulture), contact.Phone);

            // Поля контакта заказа — без телефонных ключей; номер уходит в карточку.
            var contactFields = ContactCardRules.StripForbiddenPhoneKeys(new Dictionary<string, object?>
            {
                ["id"] = contact.Id,
                ["orderId"] = contact.OrderId,
                ["name"] = contact.Name,
                ["relation"] = contact.Relation,
                ["comment"] = contact.Comment,
                ["deleted"] = false
            });
            // Same rule as for the order itself: the mask and flag are copied only when
            // ResolvePhone returned them.
            if (contactPhoneMasked is not null)
            {
                contactFields["phoneMasked"] = contactPhoneMasked;
            }
            if (contactHasPhone is not null)
            {
                contactFields["hasPhone"] = contactHasPhone;
            }

            writes.Add(FirestoreWriteBuilder.Update(
                Path("order_contacts", contact.Id),
                contactFields,
                options.Paths.TenantId,
                replayIsIdempotent: true));
            // The card is added right after its contact document. Each contact with a parsed phone
            // therefore adds two writes toward the 500 cap.
            if (contactCardWrite is not null)
            {
                writes.Add(contactCardWrite);
            }
        }

        // Позиции/контакты, удалённые при редактировании: tombstone на документе.
        foreach (long removedItemId in payload.RemovedItemIds)
        {
            // Removed items are marked with tombstones rather than being left out, so their
            // documents are flagged on the server as well.
            writes.Add(FirestoreWriteBuilder.Tombstone(Path("order_items", removedItemId)));
        }

        // Same tombstone treatment for contacts that were dropped during editing.
        foreach (long removedContactId in payload.RemovedContactIds)
        {
            writes.Add(FirestoreWriteBuilder.Tombstone(Path("order_contacts", removedContactId)));
        }

        return writes;
    }

    /// <summary>
    /// Writes only the id and status. It uses the Update overload without a tenant id, as
    /// BuildOrderDelete, BuildTaskStatus and TouchOrder also do.
    /// </summary>
    private List<object> BuildOrderStatus(OutboxOperation operation)
    {
        OrderStatusPayload payload = OutboxPayloadJson.TryDeserialize<OrderStatusPayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные статуса в очереди.");

        return
        [
            FirestoreWriteBuilder.Update(
                Path("orders", payload.OrderId),
                new Dictionary<string, object?>
                {
                    ["id"] = payload.OrderId,
                    ["status"] = payload.Status
                },
                replayIsIdempotent: true)
        ];
    }

    /// <summary>
    /// Soft delete. The order document keeps existing with status "DELETED" and deleted true, and
    /// each id in ItemIds gets a tombstone. With 3 item ids the commit has 4 writes. Order contacts
    /// are not touched.
    /// </summary>
    private List<object> BuildOrderDelete(OutboxOperation operation)
    {
        OrderDeletePayload payload = OutboxPayloadJson.TryDeserialize<OrderDeletePayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные удаления в очереди.");

        var writes = new List<object>
        {
            FirestoreWriteBuilder.Update(
                Path("orders", payload.OrderId),
                new Dictionary<string, object?>
                {
                    ["id"] = payload.OrderId,
                    ["status"] = "DELETED",
                    ["deleted"] = true
                },
                replayIsIdempotent: true)
        };
        // The order's write comes first, then one tombstone per item id in payload order.
        writes.AddRange(payload.ItemIds.Select(itemId => FirestoreWriteBuilder.Tombstone(Path("order_items", itemId))));
        return writes;
    }

    /// <summary>
    /// Writes the whole task document in one Update. reminderMinutes is widened to long when
    /// present and written as null when absent.
    /// </summary>
    private List<object> BuildTaskUpload(OutboxOperation operation)
    {
        TaskUploadPayload payload = OutboxPayloadJson.TryDeserialize<TaskUploadPayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные задачи в очереди.");

        var fields = new Dictionary<string, object?>
        {
            ["id"] = payload.TaskId,
            ["orderId"] = payload.OrderId,
            ["type"] = payload.Type,
            ["status"] = payload.Status,
            ["title"] = payload.Title,
            ["assignee"] = payload.Assignee,
            ["assigneeId"] = payload.AssigneeUid,
            ["dueAt"] = payload.DueAt,
            ["notes"] = payload.Notes,
            ["reminderMinutes"] = payload.ReminderMinutes is { } minutes ? (long)minutes : null,
            ["reminderEnabled"] = payload.ReminderEnabled,
            ["createdBy"] = payload.CreatedBy,
            ["createdAt"] = payload.CreatedAt,
            ["completedAt"] = payload.CompletedAt,
            ["deleted"] = false
        };
        // lastReminderAt is added only when the payload has it. When it is absent the key is left
        // out instead of being written as null.
        if (payload.LastReminderAt is { } lastReminderAt)
        {
            fields["lastReminderAt"] = lastReminderAt;
        }

        return
        [
            FirestoreWriteBuilder.Update(Path("tasks", payload.TaskId), fields, options.Paths.TenantId, replayIsIdempotent: true)
        ];
    }

    /// <summary>
    /// Same phone handling as BuildOrderUpload with subject type "request". The request document
    /// goes to order_requests, and a contact card follows when one was produced.
    /// </summary>
    private List<object> BuildRequestUpload(AuthSession session, OutboxOperation operation)
    {
        RequestUploadPayload payload = OutboxPayloadJson.TryDeserialize<RequestUploadPayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные заявки в очереди.");

        var fields = ContactCardRules.StripForbiddenPhoneKeys(new Dictionary<string, object?>
        {
            ["id"] = payload.RequestId,
            ["clientName"] = payload.ClientName,
            ["address"] = payload.Address,
            ["source"] = payload.Source,
            ["note"] = payload.Note,
            ["status"] = payload.Status,
            ["orderId"] = payload.OrderId,
            ["assignedToId"] = payload.AssignedToId,
            ["assignedToName"] = payload.AssignedToName,
            ["assignedById"] = payload.AssignedById,
            ["assignedByName"] = payload.AssignedByName,
            ["assignmentStatus"] = payload.AssignmentStatus,
            ["assignmentComment"] = payload.AssignmentComment,
            ["assignmentUpdatedAt"] = payload.AssignmentUpdatedAt,
            ["cancelReason"] = payload.CancelReason,
            ["createdAt"] = payload.CreatedAt,
            ["updatedAt"] = payload.UpdatedAt,
            ["deleted"] = false
        });

        (object? contactWrite, string? phoneMasked, bool? hasPhone) =
            ResolvePhone(session.UserId, "request", payload.RequestId.ToString(CultureInfo.InvariantCulture), payload.ClientPhone);
        // The mask and has-phone flag are set after stripping, so they are not removed by
        // StripForbiddenPhoneKeys.
        if (phoneMasked is not null)
        {
            fields["phoneMasked"] = phoneMasked;
        }
        if (hasPhone is not null)
        {
            fields["hasPhone"] = hasPhone;
        }

        // At most two writes: the request document, then its contact card.
        var writes = new List<object>
        {
            FirestoreWriteBuilder.Update(Path("order_requests", payload.RequestId), fields, options.Paths.TenantId, replayIsIdempotent: true)
        };
        if (contactWrite is not null)
        {
            writes.Add(contactWrite);
        }

        return writes;
    }

    /// <summary>
    /// A single Update of the cemetery document. Latitude and longitude are stored under the short
    /// keys lat and lon.
    /// </summary>
    private List<object> BuildCemeteryUpload(OutboxOperation operation)
    {
        CemeteryUploadPayload payload = OutboxPayloadJson.TryDeserialize<CemeteryUploadPayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные кладбища в очереди.");

        // replayIsIdempotent is false here, as in the salary, staff settings, penalty reason and
        // profile builders.
        var fields = new Dictionary<string, object?>
        {
            ["id"] = payload.CemeteryId,
            ["name"] = payload.Name,
            ["district"] = payload.District,
            ["address"] = payload.Address,
            ["lat"] = payload.Latitude,
            ["lon"] = payload.Longitude,
            ["createdAt"] = payload.CreatedAt,
            ["updatedAt"] = payload.UpdatedAt,
            ["deleted"] = false
        };
        return
        [
            FirestoreWriteBuilder.Update(Path("cemeteries", payload.CemeteryId), fields, options.Paths.TenantId, replayIsIdempotent: false)
        ];
    }

    // -------------------------------------------------------------------------
    // Расчёты с сотрудниками (зарплата/ставки).
    // -------------------------------------------------------------------------

    private List<object> BuildSalaryRecordUpload(OutboxOperation operation)
    {
        // Payload errors are permanent, like in every other builder.
        SalaryRecordUploadPayload payload = OutboxPayloadJson.TryDeserialize<SalaryRecordUploadPayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные зарплаты в очереди.");

        // updatedAt is filled from CreatedAt, so a re-uploaded record carries its creation time in
        // both fields.
        var fields = new Dictionary<string, object?>
        {
            ["id"] = payload.RecordId,
            ["staffId"] = payload.StaffId,
            ["staffName"] = payload.StaffName,
            ["orderId"] = payload.OrderId,
            ["assignmentId"] = payload.AssignmentId,
            ["type"] = payload.Type,
            ["amount"] = payload.Amount,
            ["description"] = payload.Description,
            ["date"] = payload.Date,
            ["createdBy"] = payload.CreatedBy,
            ["createdAt"] = payload.CreatedAt,
            ["isPaid"] = payload.IsPaid,
            ["paidAt"] = payload.PaidAt,
            ["updatedAt"] = payload.CreatedAt,
            ["deleted"] = false
        };
        return
        [
            FirestoreWriteBuilder.Update(Path("salary_records", payload.RecordId), fields, options.Paths.TenantId, replayIsIdempotent: false)
        ];
    }

    /// <summary>
    /// One document per rate entry in salary_config, keyed by ConfigId.
    /// </summary>
    private List<object> BuildSalaryConfigUpload(OutboxOperation operation)
    {
        // Unreadable JSON fails permanently here too.
        SalaryConfigUploadPayload payload = OutboxPayloadJson.TryDeserialize<SalaryConfigUploadPayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные ставки в очереди.");

        var fields = new Dictionary<string, object?>
        {
            ["id"] = payload.ConfigId,
            ["serviceType"] = payload.ServiceType,
            ["displayName"] = payload.DisplayName,
            ["fixedAmount"] = payload.FixedAmount,
            ["percentOfOrder"] = payload.PercentOfOrder,
            ["percentOfService"] = payload.PercentOfService,
            ["isActive"] = payload.IsActive,
            ["updatedAt"] = payload.UpdatedAt,
            ["deleted"] = false
        };
        return
        [
            FirestoreWriteBuilder.Update(Path("salary_config", payload.ConfigId), fields, options.Paths.TenantId, replayIsIdempotent: false)
        ];
    }

    // -------------------------------------------------------------------------
    // Раздел «Зарплата»:
    //   индивидуальные настройки на сотрудника (staff_salary_settings/{staffId}),
    //   причины штрафа (penalty_reasons/{id}).
    // -------------------------------------------------------------------------

    private List<object> BuildStaffSalarySettingsUpload(OutboxOperation operation)
    {
        // Unreadable JSON fails permanently here too.
        StaffSalarySettingsUploadPayload payload = OutboxPayloadJson.TryDeserialize<StaffSalarySettingsUploadPayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённая схема оплаты в очереди.");

        // No "id" field is written. The document name itself is the staff id.
        var fields = new Dictionary<string, object?>
        {
            ["staffId"] = payload.StaffId,
            ["staffName"] = payload.StaffName,
            ["salaryType"] = payload.SalaryType,
            ["fixedAmount"] = payload.FixedAmount,
            ["percentOfOrder"] = payload.PercentOfOrder,
            ["percentOfServices"] = payload.PercentOfServices,
            ["personalCoefficient"] = payload.PersonalCoefficient,
            ["isActive"] = payload.IsActive,
            ["notes"] = payload.Notes,
            ["updatedAt"] = payload.UpdatedAt,
            ["deleted"] = false
        };
        return
        [
            // Документ: staff_salary_settings/{staffId}.
            FirestoreWriteBuilder.Update(Path("staff_salary_settings", payload.StaffId), fields, options.Paths.TenantId, replayIsIdempotent: false)
        ];
    }

    /// <summary>
    /// One document per reason in penalty_reasons, keyed by ReasonId.
    /// </summary>
    private List<object> BuildPenaltyReasonUpload(OutboxOperation operation)
    {
        // Unreadable JSON fails permanently here too.
        PenaltyReasonUploadPayload payload = OutboxPayloadJson.TryDeserialize<PenaltyReasonUploadPayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённая причина штрафа в очереди.");

        var fields = new Dictionary<string, object?>
        {
            ["id"] = payload.ReasonId,
            ["name"] = payload.Name,
            ["defaultAmount"] = payload.DefaultAmount,
            ["description"] = payload.Description,
            ["isActive"] = payload.IsActive,
            ["updatedAt"] = payload.UpdatedAt,
            ["deleted"] = false
        };
        return
        [
            FirestoreWriteBuilder.Update(Path("penalty_reasons", payload.ReasonId), fields, options.Paths.TenantId, replayIsIdempotent: false)
        ];
    }

    /// <summary>
    /// Writes a standalone contact card from an explicit upsert rather than as part of an order or
    /// request.
    /// </summary>
    private List<object> BuildContactUpsert(AuthSession session, OutboxOperation operation)
    {
        // Unreadable JSON fails permanently here too.
        ContactUpsertPayload payload = OutboxPayloadJson.TryDeserialize<ContactUpsertPayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные карточки контакта в очереди.");

        // The subject type and id identify the card. Without them no document can be targeted, so
        // the operation fails permanently.
        if (string.IsNullOrWhiteSpace(payload.SubjectType) || string.IsNullOrWhiteSpace(payload.SubjectId))
        {
            throw new OutboxSendException(OutboxFailureKind.Permanent, "Карточка контакта без субъекта.");
        }

        // Без разобранного номера карточка пишется с пустым телефоном.
        ContactCard card = ContactCardRules.FromRaw(payload.SubjectType, payload.SubjectId, payload.Phone, payload.AltPhones)
            ?? new ContactCard(payload.SubjectType, payload.SubjectId, null, null, payload.AltPhones ?? Array.Empty<string>(), false);

        // Always exactly one write, the card, stamped with the session user.
        return [ContactWrite(session.UserId, card)];
    }

    /// <summary>
    /// Телефон субъекта: в поля документа попадают только маска и признак наличия,
    /// сам номер — отдельной карточкой контакта. Уже замаскированный номер
    /// карточку не создаёт.
    /// </summary>
    private (object? ContactWrite, string? PhoneMasked, bool? HasPhone) ResolvePhone(
        string userId,
        string subjectType,
        string subjectId,
        string? rawPhone)
    {
        // Blank or whitespace input produces no card and no fields, so callers leave the parent
        // document's phone keys alone.
        if (string.IsNullOrWhiteSpace(rawPhone))
        {
            return (null, null, null);
        }

        // A number that is already masked is trimmed and stored as the mask with hasPhone true. No
        // card is written, because there is no real number to put in it.
        if (PhoneNormalizer.IsMask(rawPhone))
        {
            return (null, rawPhone.Trim(), true);
        }

        // If FromRaw cannot build a card, the result matches the blank case: all three values are
        // null.
        ContactCard? card = ContactCardRules.FromRaw(subjectType, subjectId, rawPhone);
        return card is null ? (null, null, null) : (ContactWrite(userId, card), card.PhoneMasked, card.HasPhone);
    }

    /// <summary>
    /// Builds the contacts document named by card.DocId. It records the acting user in updatedBy
    /// and clears deleted. The mask and has-phone flag are not written here.
    /// </summary>
    private object ContactWrite(string userId, ContactCard card)
    {
        return FirestoreWriteBuilder.Update(
            Path("contacts", card.DocId),
            new Dictionary<string, object?>
            {
                ["subjectType"] = card.SubjectType,
                ["subjectId"] = card.SubjectId,
                ["phone"] = card.Phone,
                ["phoneKey"] = card.PhoneKey,
                ["altPhones"] = card.AltPhones,
                ["deleted"] = false,
                ["updatedBy"] = userId
            },
            options.Paths.TenantId,
            replayIsIdempotent: true);
    }

    /// <summary>
    /// completedAt is always written, including null when the payload has none.
    /// </summary>
    private List<object> BuildTaskStatus(OutboxOperation operation)
    {
        // Unreadable JSON fails permanently here too.
        TaskStatusPayload payload = OutboxPayloadJson.TryDeserialize<TaskStatusPayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные статуса задачи в очереди.");

        return
        [
            FirestoreWriteBuilder.Update(
                Path("tasks", payload.TaskId),
                new Dictionary<string, object?>
                {
                    ["id"] = payload.TaskId,
                    ["status"] = payload.Status,
                    ["completedAt"] = payload.CompletedAt
                },
                replayIsIdempotent: true)
        ];
    }

    /// <summary>
    /// Task deletion is a single tombstone write.
    /// </summary>
    private List<object> BuildTaskDelete(OutboxOperation operation)
    {
        // Unreadable JSON fails permanently here too.
        TaskDeletePayload payload = OutboxPayloadJson.TryDeserialize<TaskDeletePayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные задачи в очереди.");

        return [FirestoreWriteBuilder.Tombstone(Path("tasks", payload.TaskId))];
    }

    /// <summary>
    /// Writes only the phone field of users/{Uid}. The path is built with DocumentPath directly,
    /// and no contact card is involved.
    /// </summary>
    private List<object> BuildProfileUpdate(OutboxOperation operation)
    {
        ProfileUpdatePayload payload = OutboxPayloadJson.TryDeserialize<ProfileUpdatePayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные профиля в очереди.");

        // Both the uid and the phone are required. A blank value would target the wrong document
        // or write an empty number, so it fails permanently.
        if (string.IsNullOrWhiteSpace(payload.Uid) || string.IsNullOrWhiteSpace(payload.Phone))
        {
            throw new OutboxSendException(OutboxFailureKind.Permanent, "Правка профиля без адресата или номера.");
        }

        return
        [
            FirestoreWriteBuilder.Update(
                FirestoreWriteBuilder.DocumentPath(options.Paths, "users", payload.Uid),
                new Dictionary<string, object?>
                {
                    ["phone"] = payload.Phone
                },
                replayIsIdempotent: false)
        ];
    }

    /// <summary>
    /// Two writes in one commit: the payment document and a touch of its order.
    /// </summary>
    private List<object> BuildPaymentUpload(OutboxOperation operation)
    {
        // Unreadable JSON fails permanently here too.
        PaymentUploadPayload payload = OutboxPayloadJson.TryDeserialize<PaymentUploadPayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные платежа в очереди.");

        return
        [
            FirestoreWriteBuilder.Update(
                Path("payments", payload.PaymentId),
                new Dictionary<string, object?>
                {
                    ["id"] = payload.PaymentId,
                    ["orderId"] = payload.OrderId,
                    ["amount"] = payload.Amount,
                    ["type"] = payload.Type,
                    ["note"] = payload.Note,
                    ["createdAt"] = payload.CreatedAt,
                    ["deleted"] = false
                },
                options.Paths.TenantId,
                replayIsIdempotent: true),
            // Заказ платежа отмечается в том же commit.
            TouchOrder(payload.OrderId)
        ];
    }

    /// <summary>
    /// The payment is tombstoned. The order is touched only when the payload carries an OrderId, so
    /// the commit has 1 or 2 writes.
    /// </summary>
    private List<object> BuildPaymentDelete(OutboxOperation operation)
    {
        // Unreadable JSON fails permanently here too.
        PaymentDeletePayload payload = OutboxPayloadJson.TryDeserialize<PaymentDeletePayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные платежа в очереди.");

        var writes = new List<object> { FirestoreWriteBuilder.Tombstone(Path("payments", payload.PaymentId)) };
        if (payload.OrderId is { } orderId)
        {
            writes.Add(TouchOrder(orderId));
        }

        return writes;
    }

    /// <summary>
    /// Отметка заказа, затронутого платежом: запись только поля id.
    /// </summary>
    private object TouchOrder(long orderId)
    {
        return FirestoreWriteBuilder.Update(
            Path("orders", orderId),
            new Dictionary<string, object?>
            {
                ["id"] = orderId
            },
            replayIsIdempotent: true);
    }

    /// <summary>
    /// A stock move is not idempotent, because it adds a delta. Safety on retry comes from the move
    /// document being created only once in the same atomic commit as the increment.
    /// </summary>
    private List<object> BuildStockMove(OutboxOperation operation)
    {
        StockMovePayload payload = OutboxPayloadJson.TryDeserialize<StockMovePayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные склада в очереди.");

        // MoveKey names the move document. Without it there is nothing for the create-once
        // precondition to match on a retry, so the operation fails permanently.
        if (string.IsNullOrWhiteSpace(payload.MoveKey))
        {
            throw new OutboxSendException(OutboxFailureKind.Permanent, "Движение склада без ключа однократности.");
        }

        var writes = new List<object>
        {
            // Документ движения создаётся однократно через precondition
            // (FAILED_PRECONDITION = уже применено, commit считается успешным).
            FirestoreWriteBuilder.CreateOnce(
                FirestoreWriteBuilder.DocumentPath(options.Paths, "stock_moves", payload.MoveKey),
                new Dictionary<string, object?>
                {
                    ["id"] = payload.MoveKey,
                    ["productId"] = payload.ProductId,
                    ["delta"] = (long)payload.Delta,
                    ["reason"] = payload.Reason,
                    ["orderId"] = payload.OrderId,
                    ["createdAt"] = payload.CreatedAt,
                    ["deleted"] = false
                },
                options.Paths.TenantId),
            // Приращение остатка stock/{productId}.quantity.
            FirestoreWriteBuilder.Increment(
                Path("stock", payload.ProductId),
                "productId",
                payload.ProductId,
                "quantity",
                payload.Delta,
                options.Paths.TenantId)
        };
        // Example: a delta of +5 gives three writes (move, increment, clear block). Deltas of -3
        // or 0 give two writes and leave restockBlocked as it was.
        if (payload.Delta > 0)
        {
            // Поступление снимает блокировку остатка (restockBlocked=false).
            writes.Add(ClearRestockBlocked(payload.ProductId));
        }
        return writes;
    }

    /// <summary>
    /// Sets restockBlocked to false and repeats the productId on the stock document.
    /// </summary>
    private object ClearRestockBlocked(long productId)
    {
        return FirestoreWriteBuilder.Update(
            Path("stock", productId),
            new Dictionary<string, object?>
            {
                ["productId"] = productId,
                ["restockBlocked"] = false
            },
            options.Paths.TenantId,
            replayIsIdempotent: true);
    }

    /// <summary>
    /// Sets an absolute quantity, so repeating the commit gives the same result.
    /// </summary>
    private List<object> BuildStockSet(OutboxOperation operation)
    {
        // Unreadable JSON fails permanently here too.
        StockSetPayload payload = OutboxPayloadJson.TryDeserialize<StockSetPayload>(operation.PayloadJson)
            ?? throw new OutboxSendException(OutboxFailureKind.Permanent, "Повреждённые данные склада в очереди.");

        return
        [
            // Идемпотентная установка абсолютного остатка (инвентаризация);
            // restockBlocked — по правилам StockSetFields.
            FirestoreWriteBuilder.Update(
                Path("stock", payload.ProductId),
                StockSetFields(payload),
                options.Paths.TenantId,
                replayIsIdempotent: true)
        ];
    }

    /// <summary>
    /// Поля установки остатка: количество и restockBlocked — true, если так задано
    /// в payload; иначе false при q &gt; 0; при q &lt;= 0 — значение из payload, если есть.
    /// </summary>
    public static Dictionary<string, object?> StockSetFields(StockSetPayload payload)
    {
        // The quantity is widened to long before it is stored.
        var fields = new Dictionary<string, object?>
        {
            ["productId"] = payload.ProductId,
            ["quantity"] = (long)payload.Quantity
        };
        // Traced cases: blocked=true, q=10 gives true. blocked=null, q=10 gives false.
        // blocked=false, q=0 gives false. blocked=null, q=0 gives null, so the key is left out and
        // the server value is not touched.
        bool? restockBlocked = payload.RestockBlocked == true
            ? true
            : payload.Quantity > 0
                ? false
                : payload.RestockBlocked;
        if (restockBlocked is { } blocked)
        {
            fields["restockBlocked"] = blocked;
        }

        return fields;
    }

    /// <summary>
    /// Posts all writes as the body {"writes":[...]} with the session's id token as a Bearer
    /// header. Every write in the request commits together or none does.
    /// </summary>
    private async Task CommitAsync(IReadOnlyList<object> writes, string idToken, bool alreadyAppliedIsSuccess, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, options.Paths.CommitUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        request.Content = JsonContent.Create(new { writes });

        using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The body is read only on failure, and only to check for FAILED_PRECONDITION.
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // Повтор контролируемого движения: отказ precondition «документ не
        // существует» означает, что движение уже записано предыдущей попыткой;
        // дубль не создаётся, и это не считается ошибкой.
        if (alreadyAppliedIsSuccess && IsFailedPrecondition(body))
        {
            return;
        }

        // The message carries only the status code, not the response body. The kind decides
        // whether the caller retries.
        throw new OutboxSendException(Classify(response.StatusCode), $"Firestore ответил {(int)response.StatusCode}.");
    }

    /// <summary>
    /// Looks for error.status equal to "FAILED_PRECONDITION" in the JSON reply. A body that is not
    /// JSON counts as false, so the commit then fails with the classified status.
    /// </summary>
    private static bool IsFailedPrecondition(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("error", out JsonElement error)
                   && error.TryGetProperty("status", out JsonElement status)
                   && status.GetString() == "FAILED_PRECONDITION";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// 401, 408, 429 and every 5xx code are transient. For example, 503 is transient and 403 or 400
    /// is permanent. A 401 is retried because a later attempt may carry a refreshed id token.
    /// </summary>
    private static OutboxFailureKind Classify(HttpStatusCode status)
    {
        return status is HttpStatusCode.Unauthorized
            or HttpStatusCode.RequestTimeout
            or HttpStatusCode.TooManyRequests
            || (int)status is >= 500
                ? OutboxFailureKind.Transient
                : OutboxFailureKind.Permanent;
    }

    /// <summary>
    /// Maps each typed payload value to a plain CLR value for serialization. Any other variant
    /// becomes null, and the field is then written as null.
    /// </summary>
    private static object? Unwrap(OutboxFieldValue value)
    {
        return value switch
        {
            OutboxFieldValue.Text text => text.Value,
            OutboxFieldValue.Integer integer => integer.Value,
            OutboxFieldValue.Number number => number.Value,
            OutboxFieldValue.Flag flag => flag.Value,
            _ => null
        };
    }

    /// <summary>
    /// Builds a document path for numeric ids under the configured paths.
    /// </summary>
    private string Path(string collection, long id) => FirestoreWriteBuilder.DocumentPath(options.Paths, collection, id);

    /// <summary>
    /// Same as the numeric overload, for string ids such as a contact card DocId.
    /// </summary>
    private string Path(string collection, string id) => FirestoreWriteBuilder.DocumentPath(options.Paths, collection, id);
}
