namespace Risk.Platform.Logic
{
    /// <summary>
    /// Which losses an export includes
    /// </summary>
    public class LossFilterParams
    {
        public decimal MinGross { get; set; }
        public bool IncludeEventInfo { get; set; }
        public bool IncludeStructureGrossGroundUp { get; set; }
    }
}
