/*
 * Reads and writes each account's knowledge base snapshot through LocalFiles, one file per
 * account, named from the hashed user id plus .knowledge.json.
 */
using FuneralCRM.Application.Knowledge;
using FuneralCRM.Domain.Knowledge;

namespace FuneralCRM.Persistence.Knowledge;

/// <summary>Each account's last knowledge base (with its progress) as one JSON file, written whole.</summary>
public sealed class JsonKnowledgeStore(string root) : IKnowledgeStore
{
    /// <summary>
    /// Without a usable file, the snapshot has seven empty collections and a default last value, so
    /// callers never see null.
    /// </summary>
    public async Task<KnowledgeSnapshot> LoadAsync(string userId, CancellationToken cancellationToken)
        => await LocalFiles.ReadJsonAsync<KnowledgeSnapshot>(LocalFiles.UserFile(root, userId, ".knowledge.json"), cancellationToken).ConfigureAwait(false)
           ?? new KnowledgeSnapshot([], [], [], [], [], [], [], default);

    public Task SaveAsync(string userId, KnowledgeSnapshot snapshot, CancellationToken cancellationToken)
        => LocalFiles.WriteJsonAsync(LocalFiles.UserFile(root, userId, ".knowledge.json"), snapshot, cancellationToken);
}
