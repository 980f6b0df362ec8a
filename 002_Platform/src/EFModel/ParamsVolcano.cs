/*
 * Holds one named set of numeric inputs tied to a line of business by its id. It covers building
 * dimensions, clean-up labour and disposal figures, damage and paint probabilities, and per-item
 * or per-square-metre costs, all as doubles with no check on range or sign.
 */
namespace Risk.Platform.EFModel
{
    public partial class ParamsVolcano
    {
        public int Id { get; set; }
        public int LineOfBusinessId { get; set; }
        public double RoofArea { get; set; }
        public double RoofPitch { get; set; }
        public double EavesWidth { get; set; }
        public double WallArea { get; set; }
        public double RemovalTime { get; set; }
        public double WagePerHour { get; set; }
        public double HoursCleaning { get; set; }
        public double KmToDisposal { get; set; }
        public double TransportCubicMPerKm { get; set; }
        public double DisposalPerCubicM { get; set; }
        /// <summary>
        /// The probability properties are plain doubles and nothing here keeps them within 0 to 1,
        /// so any limit must be enforced by whatever fills or reads them.
        /// </summary>
        public double PaintedRoofProb { get; set; }
        public double PaintedWallProb { get; set; }
        public double PaintWallProb { get; set; }
        public double RoofDamageProb { get; set; }
        public double RoofReplaceProb { get; set; }
        public double AirconDamageProb { get; set; }
        public double AerialDamageProb { get; set; }
        public double MiscDamageProb { get; set; }
        public double PaintWallPerM2Cost { get; set; }
        public double ReplaceRoofPerM2Cost { get; set; }
        public double PaintRoofPerM2Cost { get; set; }
        public double ReplaceAirconCost { get; set; }
        public double ReplaceAerialCost { get; set; }
        public double RepairMiscCost { get; set; }
        public string Name { get; set; }
    }
}
