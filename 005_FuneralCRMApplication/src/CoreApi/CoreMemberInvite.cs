namespace FuneralCRM.Application.CoreApi;
