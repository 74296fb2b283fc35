/*
 * Immutable order record: id, creation time, total price, status, responsible name.
 */
using System;

namespace FuneralCRM.Domain.Ats;

public sealed record FunnelOrder(long Id, DateTimeOffset CreatedAt, long TotalPrice, string Status, string ResponsibleName);
