using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Calculators.Obselete
{
  /// <summary>
  /// Simple hazard data containing the event ID of the fire
  /// and the fraction of each cell (mapped by cell id) of the event that the exposure interacts with.
  /// </summary>
  internal class EventFireHazard : EventHazardBase
  {
    /// <summary>
    /// Distribution ID to use for the damage,
    /// </summary>
    public byte DistributionId;

    /// <summary>
    /// Cell hexagons (cells that contain event intensity) affected by the fire event.
    /// </summary>
    public Dictionary<int, FireCellEvent> AffectedCells;

    /// <summary>
    /// The percentage of the cell (index of list) that the exposure 
    /// is intersected with in each band.  Used for per-exposure and gross flows.
    /// </summary>
    public IList<CellBandFractions> BandFractions;
  }
}
