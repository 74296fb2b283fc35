/*
 * Holds a partial edit to a deceased record, in which each field is either left out or given a
 * value, and turns it into a validated key-value map. Data copies only the set fields, under
 * camelCase keys. It checks text lengths, the client id and the order of the dates, and throws
 * CoreApiException at the first rule that fails.
 */
using System.Text.Json; using System.Text.Json.Serialization;
namespace FuneralCRM.Application.CoreApi;
public sealed record CoreDeceasedPatch
{
 private readonly CoreDirectoryField<string> _fullName;
 private readonly CoreDirectoryField<string> _clientId;
 private readonly CoreDirectoryField<DateTimeOffset?> _birthDate;
 private readonly CoreDirectoryField<DateTimeOffset?> _deathDate;
 private readonly CoreDirectoryField<string> _religion;
 private readonly CoreDirectoryField<string> _ritualNotes;
 private readonly CoreDirectoryField<string> _notes;
 private readonly CoreDirectoryField<bool> _deleted;

 public CoreDeceasedPatch(
     CoreDirectoryField<string> FullName = default,
     CoreDirectoryField<string> ClientId = default,
     CoreDirectoryField<DateTimeOffset?> BirthDate = default,
     CoreDirectoryField<DateTimeOffset?> DeathDate = default,
     CoreDirectoryField<string> Religion = default,
     CoreDirectoryField<string> RitualNotes = default,
     CoreDirectoryField<string> Notes = default,
     CoreDirectoryField<bool> Deleted = default)
 {
     _fullName = FullName;
     _clientId = ClientId;
     _birthDate = BirthDate;
     _deathDate = DeathDate;
     _religion = Religion;
     _ritualNotes = RitualNotes;
     _notes = Notes;
     _deleted = Deleted;
 }
 public CoreDirectoryField<string> FullName { get => _fullName; init => _fullName = value; }
 public CoreDirectoryField<string> ClientId { get => _clientId; init => _clientId = value; }
 public CoreDirectoryField<DateTimeOffset?> BirthDate { get => _birthDate; init => _birthDate = value; }
 public CoreDirectoryField<DateTimeOffset?> DeathDate { get => _deathDate; init => _deathDate = value; }
 public CoreDirectoryField<string> Religion { get => _religion; init => _religion = value; }
 public CoreDirectoryField<string> RitualNotes { get => _ritualNotes; init => _ritualNotes = value; }
 public CoreDirectoryField<string> Notes { get => _notes; init => _notes = value; }
 public CoreDirectoryField<bool> Deleted { get => _deleted; init => _deleted = value; }

 /// <summary>
 /// With create true, a full name must be supplied. Updates may leave it out, but a supplied full
 /// name must still be non-null, non-blank and at most 256 characters.
 /// </summary>
 public Dictionary<string,object?> Data(bool create){var d=new Dictionary<string,object?>();
 if(create&&!FullName.IsSet)throw new CoreApiException("full_name_required");
 CoreDirectoryWriteFields.Text(d,"fullName",FullName,256,true);
 // The result of CoreOrderIntent.Id is discarded, so this call serves only as a check. An explicit
 // null skips the check and is written to the map as null.
 if(ClientId.IsSet&&ClientId.Value!=null)CoreOrderIntent.Id(ClientId.Value);
 CoreDirectoryWriteFields.Add(d,"clientId",ClientId);
 // Only dates that are both set in this patch are compared here, and a null on either side makes
 // the comparison false. Checking against stored dates is done by
 // CoreDirectoryWritePlan.DeceasedUpdate.
 if(BirthDate.IsSet&&DeathDate.IsSet&&BirthDate.Value>DeathDate.Value)throw new CoreApiException("invalid_dates");
 CoreDirectoryWriteFields.Add(d,"birthDate",BirthDate);
 CoreDirectoryWriteFields.Add(d,"deathDate",DeathDate);
 // Unlike fullName, these fields accept an explicit null and write it to the map as is.
 CoreDirectoryWriteFields.Text(d,"religion",Religion,256);CoreDirectoryWriteFields.Text(d,"ritualNotes",RitualNotes,4000);CoreDirectoryWriteFields.Text(d,"notes",Notes,4000);
 CoreDirectoryWriteFields.Add(d,"deleted",Deleted);return d;}
}
