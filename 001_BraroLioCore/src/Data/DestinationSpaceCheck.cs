/*
 * Reports whether measurable destination free space covers the required bytes.
 */
namespace BraroLio.Core.Data;
public sealed record DestinationSpaceCheck(bool CanMeasure,string? DriveName,long AvailableBytes,long RequiredBytes,bool HasEnoughSpace);
