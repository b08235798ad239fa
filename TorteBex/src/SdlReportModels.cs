// One ReservationByStruct serves the Sdl and Garletor reports; TotalRevenueSelected names it
// SdlReportModels.ReservationByStruct.
global using SdlReportModels = Infrastructure.Common.Structs;

// Namespaces that the reports import and use nothing from. An empty namespace is not carried in
// an assembly, so they are declared where they are imported.
namespace Infrastructure.Common.Models.SdlReportModels
{
}

namespace Infrastructure.Common.Services.GarletorServices
{
}

namespace CommunicationWrapper
{
}
