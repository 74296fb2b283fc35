/*
 * Builds owner-only supplier submission commands and buyer-side supplier search queries. Create
 * checks the caller's snapshot, then trims and bounds each detail field. It serializes a fresh
 * command id, the expected version and the details into the exact request body. Validate later
 * rechecks that body and the record's fields against the same snapshot. The buyer filter
 * normalizes its inputs before Query turns the set ones into query parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FuneralCRM.Application.CoreApi;
public sealed record CoreSupplierDetails(string DisplayName, string ContactName, string Email, string Phone, string DeliveryTerms);

/// <summary>
/// Length is checked before trimming, so surrounding spaces count toward each limit. A version of
/// int.MaxValue is refused. The body uses web JSON defaults, so its keys are camelCase, such as
/// commandId and expectedVersion.
/// </summary>
public sealed record CoreSupplierSubmission(string UserId, string TenantId, string CommandId, int ExpectedVersion, string ExactBody)
{ public static CoreSupplierSubmission Create(CoreSnapshot snapshot,int version,CoreSupplierDetails details){ static string Text(string value,int max){ if(string.IsNullOrWhiteSpace(value)||value.Length>max||value.Any(c=>char.IsControl(c)||char.GetUnicodeCategory(c)==UnicodeCategory.Format)) throw new CoreApiException("invalid_supplier_details"); return value.Trim(); } if(snapshot.TenantId is null||snapshot.Context.Organization?.Role!="OWNER"||version<0||version==int.MaxValue) throw new CoreApiException("invalid_supplier_submission"); var d=new CoreSupplierDetails(Text(details.DisplayName,200),Text(details.ContactName,200),Text(details.Email,254).ToLowerInvariant(),Text(details.Phone,32),Text(details.DeliveryTerms,2_000)); if(!Regex.IsMatch(d.Email,"^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$")) throw new CoreApiException("invalid_supplier_details"); var id=Guid.NewGuid().ToString(); return new(snapshot.Credentials.User.Id,snapshot.TenantId,id,version,JsonSerializer.Serialize(new{commandId=id,expectedVersion=version,details=d},new JsonSerializerOptions(JsonSerializerDefaults.Web)));}
 /// <summary>
 /// Rejects a submission that is reused under another user or tenant. Also rejects one whose body's
 /// commandId or expectedVersion no longer matches the record's own fields.
 /// </summary>
 public void Validate(CoreSnapshot snapshot){ if(UserId!=snapshot.Credentials.User.Id||TenantId!=snapshot.TenantId||!Guid.TryParseExact(CommandId,"D",out _)||ExpectedVersion<0||ExpectedVersion==int.MaxValue) throw new CoreApiException("scope_mismatch"); using var d=JsonDocument.Parse(ExactBody); var root=d.RootElement; if(root.GetProperty("commandId").GetString()!=CommandId||root.GetProperty("expectedVersion").GetInt32()!=ExpectedVersion) throw new CoreApiException("invalid_supplier_submission"); }}
public sealed record CoreSupplierApplication(string TenantId,int Version,string Status,CoreSupplierDetails Details,string ReviewNote,DateTimeOffset UpdatedAt,int PlacementFee,int Commission);
/// <summary>
/// The 100-character search limit applies after trimming. Normalize returns a copy with the trimmed
/// search and leaves this record unchanged.
/// </summary>
public sealed record CoreSupplierBuyerFilter(string Search="",string? CategoryCode=null,string? Availability=null)
{ public CoreSupplierBuyerFilter Normalize(){ string ?q=Search?.Trim(); if(q is null) throw new CoreApiException("invalid_search"); if(q.Length>100||q.Any(c=>char.IsControl(c)||CharUnicodeInfo.GetUnicodeCategory(c)==UnicodeCategory.Format)) throw new CoreApiException("invalid_search"); if(CategoryCode is not null&&!CoreSupplierBuyerParser.Categories.Contains(CategoryCode)) throw new CoreApiException("invalid_category"); if(Availability is not (null or "available" or "on_request" or "unavailable")) throw new CoreApiException("invalid_availability"); return this with{Search=q};}
 /// <summary>
 /// Only set values become parameters. A Search of "  oak " with nothing else yields just q=oak,
 /// and an all-default filter yields an empty map.
 /// </summary>
 public IReadOnlyDictionary<string, string> Query(string? after){ var f=Normalize(); var q=new Dictionary<string, string>(); if(f.Search.Length>0) q["q"]=f.Search; if(f.CategoryCode is not null) q["categoryCode"]=f.CategoryCode; if(f.Availability is not null) q["availability"]=f.Availability; if(after is not null) q["after"]=CoreSupplierBuyerParser.Id(after); return q;}}
