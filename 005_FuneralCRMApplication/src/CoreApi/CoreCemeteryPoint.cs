/*
 * Holds a cemetery location as latitude and longitude values.
 */
namespace FuneralCRM.Application.CoreApi;

public readonly record struct CoreCemeteryPoint(double Latitude, double Longitude);
