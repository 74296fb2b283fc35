/*
 * Shared field writers, plus the plan for updating a deceased record that checks scope, version
 * and dates before wrapping the patch in a PATCH intent.
 */
using System.Text.Json; using System.Text.Json.Serialization; namespace FuneralCRM.Application.CoreApi;
/// <summary>
/// Text skips unset fields. A null value fails only when the field is required; otherwise a value
/// over max characters, or a blank value when required, throws invalid_directory_text.
/// </summary>
internal static class CoreDirectoryWriteFields{internal static void Add<T>(Dictionary<string,object?> data,string key,CoreDirectoryField<T> value){if(value.IsSet)data[key]=value.Value;}internal static void Text(Dictionary<string,object?> data,string key,CoreDirectoryField<string> value,int max,bool required=false){if(!value.IsSet)return;if(value.Value==null?required:value.Value.Length>max||(required&&string.IsNullOrWhiteSpace(value.Value)))throw new CoreApiException("invalid_directory_text");data[key]=value.Value;}}
public static class CoreDirectoryWritePlan{
/// <summary>
/// A missing record makes current?.Record.Version null, which never equals expectedVersion, so it
/// throws as well; past this point current is non-null.
/// </summary>
public static CoreDirectoryIntent DeceasedUpdate(CoreDataScope scope,CoreDirectoriesSnapshot snapshot,string entityId,int expectedVersion,CoreDeceasedPatch patch){if(snapshot.Scope!=scope)throw new CoreApiException("scope_mismatch");var current=snapshot.Deceased.SingleOrDefault(d=>d.Record.ServerId==entityId);if(current?.Record.Version!=expectedVersion||expectedVersion<1)throw new CoreApiException("directory_base_mismatch");
// Preserve omitted fields and clear explicit nulls before validating persisted chronology.
var birth=patch.BirthDate.IsSet?patch.BirthDate.Value:current.BirthDate;
var death=patch.DeathDate.IsSet?patch.DeathDate.Value:current.DeathDate;
// A patch that sets only a death date earlier than the stored birth date passes Data but fails
// here.
if(birth>death)throw new CoreApiException("invalid_dates");
// A fresh GUID serves as both idempotency key and commandId, so each call gets a different key.
var idempotencyKey=Guid.NewGuid().ToString();return CoreDirectoryIntent.Create(scope,"deceased",entityId,idempotencyKey,"PATCH",JsonSerializer.SerializeToUtf8Bytes(new{commandId=idempotencyKey,version=expectedVersion,data=patch.Data(false)}));}
}
