/*
 * Holds an optional client signature. Signature may be null.
 */
namespace FuneralCRM.Application.CoreApi;

public sealed record CoreClientSignatureField(CoreClientSignature? Signature);
