/*
 * Allows a first, non-replayed failure only for status 400, 401, 403, 404 or 422, or a 409
 * version_conflict, and never for idempotency_conflict.
 */
namespace FuneralCRM.Application.CoreApi;

public static class CoreKnowledgeSettlement
{
    public static bool CanDiscardFirstFailure(CoreApiException error, bool replay) =>
        !replay && error.Code != "idempotency_conflict" &&
        (error.Status is 400 or 401 or 403 or 404 or 422 ||
         (error.Status == 409 && error.Code == "version_conflict"));
}
