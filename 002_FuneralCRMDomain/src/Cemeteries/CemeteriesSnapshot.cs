using System;
using System.Collections.Generic;

namespace FuneralCRM.Domain.Cemeteries;

/// <summary>
/// Current state of the cemeteries cache: the cached rows plus when they were last synchronized.
/// </summary>
public sealed record CemeteriesSnapshot(
    IReadOnlyList<CemeteryRecord> Cemeteries,
    DateTimeOffset SynchronizedAtUtc);
