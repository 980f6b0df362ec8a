using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Risk.Platform.Data;
using Risk.Platform.Logic;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;

namespace Risk.Platform.DbAccess.Calculators.Obselete
{
  /// <summary>
  /// Calculates damage for AU/NZ fire hazard.
  /// The initial fire damage model,
  /// then adapted to the cell-based model over time,
  /// however regional differences mean that model is sub-optimal when compared to other areas.
  /// Further adaptations have resulted in this model.
  /// </summary>
  internal class FireAusFireDamage : DamageBase<EventFireHazard>
  {

    private static object obj_lock = new Object();


    /// <summary>
    /// Lazy initialised property, so that the function that loads
    /// the data won't be called until someone tries to get it.
    /// </summary>
    private static readonly Lazy<Dictionary<int, List<int>>> BandCounts = 
      new Lazy<Dictionary<int, List<int>>>(() => LoadCellCounts(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FireAUS].GetConduit()));

    /// <summary>
    /// Compared with the FirstOrDefault result to spot a sample beyond the last cumulative chance.
    /// </summary>
    private static readonly CellBandChance DefaultCellBandChance = new CellBandChance();

    private readonly ILossModelRandomFunc _randomFunc =
      new LossModelRandomFunc();

    /// <summary>
    /// List of characteristics for each distribution type
    /// </summary>
    private static readonly List<FireCharacteristics> Fires = new List<FireCharacteristics>
    {
      new FireCharacteristics
      {
        // Fires is indexed by the distributionId byte, not by DistID, so each list position must
        // equal its DistID. Any other id throws ArgumentOutOfRangeException. The five entries in
        // IsBurnt and BandOffsets line up with columns band_1 to band_5.
        DistID = 0,
        MaxDamage = 42,
        DamageMu = 0.3,
        DamageSigma = 0.03,
        IsBurnt = new List<bool>(new [] {false, false, true, true, true}),
        BandOffsets = new List<double>(new [] {0, 0.0, -0.3, -0.1, 0.1})
      },
      new FireCharacteristics
      {
        DistID = 1,
        MaxDamage = 732,
        DamageMu = 0.55,
        DamageSigma = 0.03,
        IsBurnt = new List<bool>(new [] {false, true, true, true, true}),
        BandOffsets = new List<double>(new []{0, -0.55, -0.4, -0.18, 0.08})
      }
    };

    protected override ClaimDamage CalculateClaimDamage(EventFireHazard hazard, UniExposure exposure,
      CalculationParameters damageParams, UniCover cover)
    {
      // Create a list of all viable cell/band combos along with their cumulative chances of existing. 
      var cumulativeCellChances = CreateCumulativeCellBandChance(hazard.BandFractions).ToList();
      
      // Motor cover never takes fire damage.
      if (cover.CoverId == EnumCover.Motor)
      {
        return new ClaimDamage();
      }

      var randomFuncParams = new RandomFuncParams(exposure.LocId,
        cover.CoverId, exposure.LobId, hazard.EventId, EnumPeril.Bushfire,
        "au", damageParams.Seed, iterationRestriction: 0);

      var damageRatio = SampleDamageRatio(new RandomFuncSequence(_randomFunc, randomFuncParams),
        exposure.LobId, hazard.AffectedCells, hazard.DistributionId, cumulativeCellChances, damageParams.IndividualRiskMode);

      // The same ratio serves as both damage and claims ratio.
      return new ClaimDamage { DamageRatio = damageRatio, ClaimsRatio = damageRatio };
    }

    /// <summary>
    /// Establishes how much damage would be sustained in a fire event at an exposure, based upon the cell/band interpolation scheme.
    ///
    /// If the individual risk mode flag is set, a single cell/band is sampled
    /// and the exposure is treated as either burnt or not burnt.
    /// Otherwise the result is the fraction-weighted sum of the burnt proportions
    /// of all cells/bands that intersect the event footprint.
    /// </summary>
    /// <param name="sampler">Random sequence used for sampling</param>
    /// <param name="lob">LOB, which determines the damage curve to use</param>
    /// <param name="affectedCells">Cell/fire intensities which the exposure's CRESTA is affected by</param>
    /// <param name="distributionId">The supplier damage distribution ID</param>
    /// <param name="cellChances">Cells and their corresponding sorted cumulative chance of an event occurring in it</param>
    /// <param name="individualRiskMode">Indicator for individual mode, where this calculation will proceed to work on a binary burnt/not scheme.</param>
    /// <returns>The damage the exposure would suffer on an event</returns>
    internal static float SampleDamageRatio(
      IRandomSequence sampler, 
      EnumLineOfBusiness lob, 
      Dictionary<int, FireCellEvent> affectedCells,
      byte distributionId, 
      IEnumerable<CellBandChance> cellChances,
      bool individualRiskMode)
    {
      // Only the fire-related ones which align with cells are relevant
      if (!individualRiskMode)
      {
        // Calculate what proportion of the cell intensity would be applied on the cell.
        // This will get repeatedly applied to the cell.
        return (float) cellChances
          .Where(cellFraction => cellFraction.Fraction > 0 && affectedCells.Select(x => x.Value.CellId).Contains(cellFraction.CellId))
          .Sum(cellFraction => cellFraction.Fraction * ProportionBurnt(sampler, cellFraction, Fires[distributionId], affectedCells[cellFraction.CellId]));
      }

      // If we're in individual mode, we need to actually sample (to pick the cell,
      // and then compute how much the cell burns).

      var cellBandSample = sampler.NextDouble();
      // Picks the first entry whose cumulative chance exceeds the uniform draw. With chances 0.2
      // and 0.5, a draw of 0.3 picks the second. A draw of 0.5 or more picks nothing, so fractions
      // summing below 1 leave that share undamaged.
      var selected = cellChances
        .FirstOrDefault(c => c.Chance > cellBandSample);

      if (selected.Equals(DefaultCellBandChance))
      {
        return 0;
      }

      // Filter out if it doesn't intersect the event footprint
      if (!affectedCells.Select(x => x.Value.CellId).Contains(selected.CellId))
      {
        return 0;
      }
      // The order of draws is cell pick, then a Gaussian for burnable bands only, then the uniform
      // below. Reordering changes the results for a given seed.
      var proportionBurnt = ProportionBurnt(sampler, selected, Fires[distributionId], affectedCells[selected.CellId]);
      // The exposure burns fully with probability proportionBurnt, otherwise not at all.
      return sampler.NextDouble() < proportionBurnt ? 1 : 0;
    }
 
    /// <summary>
    /// Computes the proportion of a cell that is burnt.  Note that this changes the sampler state
    /// whenever the selected band is one that can burn.
    /// </summary>
    /// <param name="sampler">Sampler to base it upon</param>
    /// <param name="selected">The band/cell selected to base the fire upon</param>
    /// <param name="fire">Distribution characteristics to base the fire upon</param>
    /// <param name="burnInfo">Global parameters on the magnitude of the burn</param>
    private static double ProportionBurnt(IRandomSequence sampler, CellBandChance selected, FireCharacteristics fire, FireCellEvent burnInfo)
    {
      // No draw is consumed for a band that cannot burn.
      if (!fire.IsBurnt[selected.BandId])
      {
        return 0;
      }
      var normalSample = sampler.NextGaussian(fire.DamageMu, fire.DamageSigma);
      // Clamped to [0, 1]. For distribution 0, band 2 centres on 0.3 - 0.3 = 0.
      var burnt = Math.Min(Math.Max(normalSample + fire.BandOffsets[selected.BandId], 0), 1);
      // Cells missing from fireaus_band_count keep the unscaled value.
      if (!BandCounts.Value.ContainsKey(selected.CellId))
        return burnt;

      // Clip, if the total event footprint is exceeded, if the fire damage is specified.
      var cellCounts = BandCounts.Value[selected.CellId];
      // Sums max(0, sample + offset) times the band count over burnable bands, with no cap at 1.
      // For distribution 0 with a sample of 0.3 and ten per band: 0 + 2 + 4 = 6.
      var totalDamagedArea = fire.BandOffsets.Select((p, i) => Math.Max(0, (normalSample + p) * cellCounts[i]) * Convert.ToInt32(fire.IsBurnt[i])).Sum();
      if (totalDamagedArea > fire.MaxDamage)
      {
        // Rescaled by the event damage over the total area. For example, a total of 60 with damage
        // 30 halves burnt. A missing damage value gives 0.
        burnt *= (burnInfo.Damage.HasValue ? burnInfo.Damage.Value : 0) / totalDamagedArea;
      }
      return burnt;
    }

    /// <summary>
    /// Computes the total burnt area of a cell, resampled if it exceeds a defined maximum.
    /// </summary>
    /// <param name="sampler">Sampler, in case the determined burn exceeds the defined maximum</param>
    /// <param name="noise">Determined noise factor for the surface</param>
    /// <param name="selected">The band/cell selected to base the fire upon</param>
    /// <param name="fire">Distribution characteristics to base the fire upon</param>
    private static double ComputeOldMarketBurnt(IRandomSequence sampler, double noise, CellBandChance selected, FireCharacteristics fire)
    {
      var cellCounts = BandCounts.Value[selected.CellId];
      var totalDamagedArea = fire.BandOffsets.Select((p, i) => Math.Max(0, (noise + p) * cellCounts[i]) * Convert.ToInt32(fire.IsBurnt[i])).Sum();
      if (totalDamagedArea > fire.MaxDamage) {
        totalDamagedArea = sampler.NextBeta(4, 4) * fire.MaxDamage;
      }
      return totalDamagedArea;
    }

    /// <summary>
    /// Creates a list of the chance of a fire cell/band being the one that is selected to occur,
    /// being a cumulative distribution.  
    /// </summary>
    /// <param name="fractions">List of cells and their associated fractions</param>
    /// <returns>List of cumulative cell chances, binned by band</returns>
    private static IEnumerable<CellBandChance> CreateCumulativeCellBandChance(
      IEnumerable<CellBandFractions> fractions)
    {
      var cellChances = new List<CellBandChance>();
      var cumulativeFraction = 0.0;
      foreach (var cellIntensity in fractions)
      {
        // Advances for zero fractions too, so BandId stays the position within CellFractions,
        // which indexes IsBurnt, BandOffsets and the band counts.
        var bandId = (byte) 0;
        foreach (var cellFraction in cellIntensity.CellFractions)
        {
          if (cellFraction > 0)
          {
            // For example, cell 7 with fractions [0, 0.1, 0.2] adds (band 1, 0.1) and (band 2,
            // 0.3).
            cumulativeFraction += cellFraction;
            cellChances.Add(new CellBandChance
            {
              Chance = cumulativeFraction,
              CellId = cellIntensity.CellId,
              BandId = bandId,
              Fraction = cellFraction
            });
          }
          bandId++;
        }
      }
      return cellChances;
    }

    /// <summary>
    /// Conjures a mapping from the cell to the number of exposures in each z-band.
    /// </summary>
    private static Dictionary<int, List<int>> LoadCellCounts(ConduitBase conn)
    {
      var cellCounts = new Dictionary<int, List<int>>();
      var query = "select * from " + conn.MakeMultipartIdentifier(Countries.ModelDb["au"], "fireaus_band_count");
      using(var cmd = conn.GetCommand(query)) {
        using (var reader = cmd.ExecuteReader()) {
          while (reader.Read()) {
            // A DBNull in any column throws InvalidCastException.
            var cellId = Convert.ToInt32(reader["cell_id"]);
            var bandOne = Convert.ToInt32(reader["band_1"]);
            var bandTwo = Convert.ToInt32(reader["band_2"]);
            var bandThree = Convert.ToInt32(reader["band_3"]);
            var bandFour = Convert.ToInt32(reader["band_4"]);
            var bandFive = Convert.ToInt32(reader["band_5"]);
            // A duplicate cell_id throws ArgumentException.
            cellCounts.Add(cellId, new List<int> {bandOne, bandTwo, bandThree, bandFour, bandFive});
          }
        }
      }
      conn.Close();
      return cellCounts;
    }

  }

  /// <summary>
  /// Stores fire characteristics - this is not specified as such in the AU/NZ area.
  /// </summary>
  internal class FireCharacteristics
  {
    /// <summary>
    /// TSI limit at which type of structure damage occurs.
    /// </summary>
    public double MaxDamage;

    /// <summary>
    /// Which distribution types this applies to.
    /// This may be 1-1 as historically structure distributions were different.
    /// </summary>
    public byte DistID;

    /// <summary>
    /// Mean for fire distribution's region damage curve
    /// </summary>
    public double DamageMu;

    /// <summary>
    /// Standard deviation for fire distribution's region damage curve
    /// </summary>
    public double DamageSigma;
    
    /// <summary>
    /// Boolean indicators of whether each band sees any damage (generally everything not low).
    /// </summary>
    public IList<bool> IsBurnt;

    /// <summary>
    /// Offsets to add to the base damage to 
    /// indicate how much more / less damage occurs between bands.
    /// </summary>
    public IList<double> BandOffsets;
  }
}
