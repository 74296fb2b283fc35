/*
 * Builds a cemetery replacement payload, either directly or from a directory row with Deleted
 * forced to false, and validates it as a whole before producing the request map. Also declares a
 * reference record for a dispatch.
 */
using System.Text.Json; using System.Text.Json.Serialization; namespace FuneralCRM.Application.CoreApi;
public sealed record CoreCemeteryReplacement(string Name,string District,string Address,decimal? Latitude,decimal? Longitude,bool Deleted=false,string? City=null){
  public static CoreCemeteryReplacement From(CoreDirectoryCemetery row)=>new(row.Name,row.District,row.Address,row.Latitude,row.Longitude,false,row.City);
  /// <summary>
  /// Latitude and longitude must both be set or both be null, so Latitude 10 with a null Longitude
  /// throws invalid_cemetery. A null coordinate skips its range test.
  /// </summary>
  public Dictionary<string,object?> Data()=>Latitude is null!=Longitude is null||City?.Length>200||City?.Any(c=>c<' ')==true||string.IsNullOrWhiteSpace(Name)||Name.Length>300||Name.Any(c=>c<' ')||District?.Length>300||District?.Any(c=>c<' ')==true||Address?.Length>1000||Address?.Any(c=>c<' ')==true||Latitude is < -90 or > 90||Longitude is < -180 or > 180?throw new CoreApiException("invalid_cemetery"):new(){["name"]=Name,["district"]=District,["city"]=City,["address"]=Address,["lat"]=Latitude,["lon"]=Longitude,["deleted"]=Deleted};}
public sealed record CoreDispatchRef(string Id, long Version, string Status, string? AssignedToId, string? AssignmentStatus,string OrderId, string? Apartment = null);
