namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// User+order scoped client-signature pending store. Reads/writes a per-user
/// JSON file on disk so the pending attempt survives process death while it is
/// in flight. A naturally-failed upload clears it immediately (no residual
/// pending); <see cref="Clear"/> is the explicit path for navigation away or
/// a confirmed record.
/// </summary>
public interface ICoreClientSignatureStore
{
    /// <summary>
    /// Reads the pending signature attempt for one order from its per-user file.
    /// </summary>
    CoreClientSignaturePending Read(string orderId);
    void Write(CoreClientSignaturePending pending);
    /// <summary>
    /// Used when the user navigates away or the record is confirmed. A failed upload clears the
    /// entry by itself.
    /// </summary>
    void Clear(string orderId);
}

/// <summary>
/// A client-signature upload in flight for one order: the PNG's SHA-256 and the command that
/// uploads it, kept so a retry after a crash sends the same upload again.
/// </summary>
public sealed record CoreClientSignaturePending(string OrderId, string Sha256, string UploadCommand);
