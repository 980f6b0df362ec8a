/*
 * Estimates hail claim and damage ratios for one exposure and cover from an event's hail
 * components. Each component is a postcode with a Fraction and a sweep of hail-size bands that
 * carry Coverage shares. CalculateClaimDamage either samples one component and one band
 * (individual-risk mode) or sums over all of them, weighted by Fraction and Coverage.
 * CalculateAnalyticalClaimDamage does the same sum with means and variances instead of draws.
 * Every band goes through DamageParams, which picks motor curves or residential, commercial or
 * industrial sigmoid curves, and then through DistributionLoss or AnalyticalDistributionLoss.
 * Motor curves read postcode car data from one SQLite database, loaded once into static Lazy
 * dictionaries under a shared lock.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Risk.Platform.Data;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// Hail damage calculator for EventHailHazard events; supplies the sampled and the analytical
    /// claim-damage overrides for DamageBase.
    /// </summary>
    internal class HailAusHailDamage:DamageBase<EventHailHazard>
    {

        /// <summary>
        /// Per-instance random function; each calculation wraps it in a fresh RandomFuncSequence
        /// keyed on its own parameters.
        /// </summary>
        readonly LossModelRandomFunc _randomFunc = new LossModelRandomFunc();

        protected override ClaimDamage CalculateClaimDamage(EventHailHazard hazard, UniExposure exposure,
           CalculationParameters damageParams, UniCover cover)
        {
            // The sequence is keyed on location, cover, line of business, event, peril, the "au"
            // tag and the run seed, so each exposure/cover/event combination gets its own stream
            // of draws.
            var rfParams = new RandomFuncParams(exposure.LocId, cover.CoverId, exposure.LobId, hazard.EventId,
                 EnumPeril.Hail, "au", damageParams.Seed);
            var randFunc = new RandomFuncSequence(_randomFunc, rfParams);
            var result = new ClaimDamage();
            // Draw order matters: component, then band, then any motor draws inside DamageParams,
            // then the draws in DistributionLoss. Reordering these steps changes which numbers
            // each step consumes.
            if (damageParams.IndividualRiskMode)
            {
                // If the component fractions sum to less than one, the draw can fall past all of
                // them; the result is then an empty ClaimDamage, meaning no loss.
                var selectedComponent = FindRandomComponent(hazard.HailComponents, randFunc);
                if (selectedComponent == null) return result;
                // The band is chosen with probability equal to its Coverage; a draw past the total
                // coverage yields the default HailSize, which is also treated as no loss.
                var band = FindRandomBand(selectedComponent.Sweep, randFunc);
                if (band.Equals(default(HailSize))) return result;
                // Passes true for individualRiskMode, so DistributionLoss turns the claim
                // probability into a claim-or-nothing outcome of 0 or 1.
                result = DistributionLoss(
                    DamageParams(selectedComponent.Postcode, hazard.Month, hazard.Hour, hazard.IsWeekday, exposure.LobId, band, cover.CoverId,
                        exposure.Props.YearBuilt, damageParams.StaticMotorVehicles, randFunc),
                    randFunc, cover.CoverId == EnumCover.BusinessInterruption, true);
            }
            else
            {
                result = new ClaimDamage();

                // Expected-value mode: every band of every component contributes, each weighted by
                // its Coverage and then by the component's Fraction.
                foreach (var hailComponent in hazard.HailComponents)
                {
                    // Each band draws its own damage sample from the same sequence, in sweep
                    // order.
                    var dmgResults = hailComponent.Sweep.Select(band =>
                    {
                        var dmgParams = DamageParams(hailComponent.Postcode, hazard.Month, hazard.Hour, hazard.IsWeekday, exposure.LobId, band, cover.CoverId,
                            exposure.Props.YearBuilt, damageParams.StaticMotorVehicles, randFunc);
                        return new
                        {
                            band,
                            dmg = DistributionLoss(dmgParams, randFunc, cover.CoverId == EnumCover.BusinessInterruption, false),
                            dmgParams.Claims
                        }; })
                        .Select(t => new
                        {
                            t.band,
                            ClaimDamage = new ClaimDamage
                            {
                                ClaimsRatio = (cover.CoverId != EnumCover.Motor) ? t.dmg.ClaimsRatio * t.band.Coverage : t.Claims * t.band.Coverage,
                                DamageRatio = t.dmg.DamageRatio * t.band.Coverage
                            }
                        }).ToList();
                    // Example: a component with Fraction 0.5 whose bands give claim ratios 0.2 and
                    // 0.1 after Coverage scaling adds 0.5 × 0.3 = 0.15.
                    result.ClaimsRatio += (float)hailComponent.Fraction * dmgResults.Sum(cd => cd.ClaimDamage.ClaimsRatio);
                    result.DamageRatio += (float)hailComponent.Fraction * dmgResults.Sum(cd => cd.ClaimDamage.DamageRatio);
                }
                
            }
            return result;
        }

        protected override ClaimDamage CalculateAnalyticalClaimDamage(EventHailHazard hazard, UniExposure exposure, CalculationParameters damageParams,
            UniCover cover)
        {
            // Built exactly as in CalculateClaimDamage; it is still needed here because
            // MotorDamage can draw from it while filling car spaces.
            var rfParams = new RandomFuncParams(exposure.LocId, cover.CoverId, exposure.LobId, hazard.EventId, EnumPeril.Hail, "au", damageParams.Seed);
            var randFunc = new RandomFuncSequence(_randomFunc, rfParams);

            var result = new ClaimDamage();

            // Means add with weights Coverage × Fraction. Variances add with those weights
            // squared, which treats bands and components as independent terms.
            foreach (var hailComponent in hazard.HailComponents)
            {
                var dmgResults = hailComponent.Sweep.Select(band =>
                {
                    var dmgParams = DamageParams(hailComponent.Postcode, hazard.Month, hazard.Hour, hazard.IsWeekday, exposure.LobId, band, cover.CoverId,
                        exposure.Props.YearBuilt, damageParams.StaticMotorVehicles, randFunc);
                    return new
                    {
                        band,
                        dist = AnalyticalDistributionLoss(dmgParams, cover.CoverId == EnumCover.BusinessInterruption),
                        dmgParams.Claims,
                        dmgParams
                    };
                })
                .Select(t => new
                {
                    t.band,
                    ClaimDamage = new ClaimDamage
                    {
                        AnalyticalClaimsRatioMean = (cover.CoverId != EnumCover.Motor) ? 
                                                    t.dist.AnalyticalClaimsRatioMean * t.band.Coverage
                                                    : t.dmgParams.AnalyticalClaimsMeanMean * t.band.Coverage,
                        
                        AnalyticalClaimsRatioVar = (cover.CoverId != EnumCover.Motor) ? 
                                                    t.dist.AnalyticalClaimsRatioVar * t.band.Coverage * t.band.Coverage
                                                    : t.dmgParams.AnalyticalClaimsMeanVar * t.band.Coverage * t.band.Coverage,
                        
                        AnalyticalDamageRatioMean = t.dist.AnalyticalDamageRatioMean * t.band.Coverage,
                        
                        AnalyticalDamageRatioVar = t.dist.AnalyticalDamageRatioVar * t.band.Coverage * t.band.Coverage

                    }
                }
                ).ToList();
                result.AnalyticalClaimsRatioMean += (float)hailComponent.Fraction * dmgResults.Sum(cd => cd.ClaimDamage.AnalyticalClaimsRatioMean);
                result.AnalyticalDamageRatioMean += (float)hailComponent.Fraction * dmgResults.Sum(cd => cd.ClaimDamage.AnalyticalDamageRatioMean);
                // Fraction is squared here for the same reason Coverage is squared per band.
                result.AnalyticalClaimsRatioVar += (float)(hailComponent.Fraction * hailComponent.Fraction * dmgResults.Sum(cd => cd.ClaimDamage.AnalyticalClaimsRatioVar));
                result.AnalyticalDamageRatioVar += (float)(hailComponent.Fraction * hailComponent.Fraction * dmgResults.Sum(cd => cd.ClaimDamage.AnalyticalDamageRatioVar)); 
            }
            return result;
        }

        /// <summary>
        /// Roulette-wheel pick over cumulative Fraction. Example: fractions 0.3 and 0.5 with a draw
        /// of 0.6 fail the first (0.6 ≥ 0.3) and pick the second (0.6 &lt; 0.8). A draw of 0.9
        /// returns null.
        /// </summary>
        static HailComponent FindRandomComponent(List<HailComponent> hailComponents, IRandomSequence rand)
        {
            var randomNumber = rand.NextDouble();
            double total = 0.0;
            foreach (var component in hailComponents)
            {
                if (randomNumber < total + component.Fraction) return component;
                total += component.Fraction;
            }
            return null;
        }

        /// <summary>
        /// Same cumulative pick as FindRandomComponent, but over band Coverage; it returns
        /// default(HailSize) when the draw exceeds the summed coverage.
        /// </summary>
        static HailSize FindRandomBand(IEnumerable<HailSize> sweep, IRandomSequence rand)
        {
            var randomNumber = rand.NextDouble();
            double total = 0.0;
            foreach (var band in sweep)
            {
                if (randomNumber < total + band.Coverage) return band;
                total += band.Coverage;
            }
            return default(HailSize);
        }

        /// <summary>
        /// One connection is shared by every loader below; the loaders open and close it themselves
        /// under SqliteLock.
        /// </summary>
        static readonly SQLiteConnection SqliteConnection = new SQLiteConnection("Data Source=" + Path.Combine(LocalStorage.LocalBasePath, "hailaus/cars_data_hailaus7.s3db"));

        /// <summary>
        /// Each Lazy table is read from the database on first access to Value and then kept for the
        /// life of the process. Lazy's default mode runs each loader at most once even under
        /// concurrent access.
        /// </summary>
        static readonly Lazy<Dictionary<long, List<AdditionalCarspaces>>> CarSpaces =
            new Lazy<Dictionary<long, List<AdditionalCarspaces>>>(() => LoadCarSpaces(SqliteConnection));

        static readonly Lazy<Dictionary<string, Dictionary<string, List<CarspaceFilling>>>> Carfillings =
            new Lazy<Dictionary<string, Dictionary<string, List<CarspaceFilling>>>>(() => LoadCarSpaceFillings(SqliteConnection));

        static readonly Lazy<Dictionary<string, List<int>>> Seasons =
                 new Lazy<Dictionary<string, List<int>>>(() => LoadSeasons(SqliteConnection));

        static readonly Lazy<Dictionary<long, CarPostcodeAttributes>> PostcodeAttributes =
                new Lazy<Dictionary<long, CarPostcodeAttributes>>(() => LoadPostcodeAttributes(SqliteConnection));

        static readonly Lazy<Dictionary<string, List<float>>> ShelterFactors =
                  new Lazy<Dictionary<string, List<float>>>(() => LoadShelterFactors(SqliteConnection));

        /// <summary>
        /// Serialises Open/Close on the shared connection so that two Lazy loaders triggered on
        /// different threads do not use it at the same time.
        /// </summary>
        static readonly object SqliteLock = new object();

        /// <summary>
        /// Groups additional car-space rows by postcode, so one postcode can have several tagged
        /// spaces, each with its own space count.
        /// </summary>
        static Dictionary<long, List<AdditionalCarspaces>> LoadCarSpaces(SQLiteConnection dbConnection)
        {
            var carSpaces = new Dictionary<long, List<AdditionalCarspaces>>();
            lock (SqliteLock)
            {
                dbConnection.Open();
                new SQLiteCommand("PRAGMA key = \"<database-key>\";", dbConnection).ExecuteNonQuery();
                
                using (var command = new SQLiteCommand("select * from aec", dbConnection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var postcode = Convert.ToInt32(reader["postcode"]);
                        // Creates the list on the first row for a postcode and appends every later
                        // row to it.
                        if (!carSpaces.ContainsKey(postcode))
                            carSpaces.Add(postcode, new List<AdditionalCarspaces>());
                        carSpaces[postcode].Add(new AdditionalCarspaces
                        {
                            Tag = Convert.ToString(reader["tag"]),
                            NumSpaces = Convert.ToInt32(reader["num_spaces"])
                        });
                    }

                dbConnection.Close();
            }
            return carSpaces;
        }

        /// <summary>
        /// Builds tag → season → filling rows. Each row gives the share of spaces filled and the
        /// chance the spaces are occupied at all, for one weekday flag and hour.
        /// </summary>
        static Dictionary<string, Dictionary<string, List<CarspaceFilling>>> LoadCarSpaceFillings(SQLiteConnection dbConnection)
        {
            var carspaceFillings = new Dictionary<string, Dictionary<string, List<CarspaceFilling>>>();
            lock (SqliteLock)
            {
                dbConnection.Open();
                new SQLiteCommand("PRAGMA key = \"<database-key>\";", dbConnection).ExecuteNonQuery();
                using (var command = new SQLiteCommand("select * from aec_filling", dbConnection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var tag = Convert.ToString(reader["tag"]);
                        if (!carspaceFillings.ContainsKey(tag))
                            carspaceFillings.Add(tag, new Dictionary<string, List<CarspaceFilling>>());
                        var season = Convert.ToString(reader["season"]);
                        if (!carspaceFillings[tag].ContainsKey(season))
                            carspaceFillings[tag].Add(season, new List<CarspaceFilling>());
                        carspaceFillings[tag][season].Add(new CarspaceFilling
                        {
                            IsWeekday = Convert.ToBoolean(reader["is_weekday"]),
                            Hour = Convert.ToInt32(reader["hour"]),
                            EventChance = Convert.ToSingle(reader["event_chance"]),
                            Filling = Convert.ToSingle(reader["filling"]),
                        });
                    }
                dbConnection.Close();
            }
            return carspaceFillings;
        }

        /// <summary>
        /// Maps each season name to the months it covers; MotorDamage uses this to find a tag's
        /// season for the event month.
        /// </summary>
        static Dictionary<string, List<int>> LoadSeasons(SQLiteConnection dbConnection)
        {
            var seasons = new Dictionary<string, List<int>>();
            lock (SqliteLock)
            {
                dbConnection.Open();
                new SQLiteCommand("PRAGMA key = \"<database-key>\";", dbConnection).ExecuteNonQuery();
                using (var command = new SQLiteCommand("select * from aec_seasons", dbConnection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var season = Convert.ToString(reader["season"]);
                        if (!seasons.ContainsKey(season))
                            seasons.Add(season, new List<int>());
                        seasons[season].Add(Convert.ToInt32(reader["month"]));
                    }
                dbConnection.Close();
            }
            return seasons;
        }

        /// <summary>
        /// Reads one row per postcode with car counts and insured values for four age classes.
        /// Dictionary.Add throws if a postcode appears twice.
        /// </summary>
        static Dictionary<long, CarPostcodeAttributes> LoadPostcodeAttributes(SQLiteConnection dbConnection)
        {
            var postcodeAttributes = new Dictionary<long, CarPostcodeAttributes>();
            lock (SqliteLock)
            {
                dbConnection.Open();
                new SQLiteCommand("PRAGMA key = \"<database-key>\";", dbConnection).ExecuteNonQuery();
                using (var command = new SQLiteCommand("select * from postcode_attributes", dbConnection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var postcode = Convert.ToInt32(reader["postcode"]);
                        var numAgeClasses = new List<int>
                            {
                                Convert.ToInt32(reader["class_1"]),
                                Convert.ToInt32(reader["class_2"]),
                                Convert.ToInt32(reader["class_3"]),
                                Convert.ToInt32(reader["class_4"])
                            };
                        var asiAgeClasses = new List<float>
                             {
                                Convert.ToSingle(reader["class_1_asi"]),
                                Convert.ToSingle(reader["class_2_asi"]),
                                Convert.ToSingle(reader["class_3_asi"]),
                                Convert.ToSingle(reader["class_4_asi"])
                             };
                        // Tsi is the total insured value across classes. Example: counts 10, 20,
                        // 30, 40 with values 1, 2, 3, 4 give Tsi 10+40+90+160 = 300 and NumTotal
                        // 100.
                        postcodeAttributes.Add(postcode, new CarPostcodeAttributes
                        {
                            AgeClassAsi = asiAgeClasses,
                            NumAgeClass = numAgeClasses,
                            CompanyAdjustment = Convert.ToSingle(reader["company_adjustment"]),
                            Tsi = asiAgeClasses.Select((asi, i) => asi * numAgeClasses[i]).Sum(),
                            NumTotal = numAgeClasses.Sum(),
                            ShelterKeys = new List<string>()
                        });
                    }

                // Shelter keys are appended in type_id order, so positions 0, 1 and 2 are fixed by
                // type. MotorDamage reads exactly those three positions. A postcode absent from
                // postcode_attributes makes the indexer throw.
                using (var command = new SQLiteCommand("select * from shelter_factor order by postcode, type_id", dbConnection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var postcode = Convert.ToInt32(reader["postcode"]);
                        postcodeAttributes[postcode]
                            .ShelterKeys.Add(
                               Convert.ToString(reader["sf_id"])
                            );
                    }

                dbConnection.Close();
            }
            return postcodeAttributes;
        }

        /// <summary>
        /// Collects factors per shelter id in hour order, so a list's position follows hour order;
        /// MotorDamage indexes it directly by the event hour.
        /// </summary>
        static Dictionary<string, List<float>> LoadShelterFactors(SQLiteConnection dbConnection)
        {
            var shelterFactors = new Dictionary<string, List<float>>();
            lock (SqliteLock)
            {
                dbConnection.Open();
                new SQLiteCommand("PRAGMA key = \"<database-key>\";", dbConnection).ExecuteNonQuery();
                using (var command = new SQLiteCommand("select * from sf_distribution order by sf_id, hour", dbConnection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var sfId = Convert.ToString(reader["sf_id"]);
                        if (!shelterFactors.ContainsKey(sfId))
                            shelterFactors.Add(sfId, new List<float>());
                        shelterFactors[sfId].Add(Convert.ToSingle(reader["factor"]));
                    }
                dbConnection.Close();
                return shelterFactors;
            }
        }

        /// <summary>
        /// Motor cover is chosen before line of business, so motor covers never reach the property
        /// curves. Other lines of business throw.
        /// </summary>
        RfAuHaDistribution DamageParams(int postcode, byte month, byte hour, bool isWeekday, EnumLineOfBusiness lob, HailSize band, EnumCover coverType,
            int? yearBuilt, bool staticMotor, IRandomSequence sampler)
        {
            RfAuHaDistribution result;
            if (coverType == EnumCover.Motor)
            {
                result = MotorDamage(band.Size, postcode, band.Streak, month, isWeekday, hour, yearBuilt, staticMotor, sampler);
            }
            else
            {
                switch (lob)
                {
                    case EnumLineOfBusiness.Residential:
                        result = ResidentialDamage(band.Size, coverType);
                        break;
                    case EnumLineOfBusiness.Commercial:
                        result = CommercialDamage(band.Size, coverType);
                        break;
                    case EnumLineOfBusiness.Industrial:
                        result = IndustrialDamage(band.Size, coverType);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            // Coverage is copied onto the distribution in every branch; the property curves never
            // set it themselves.
            result.Coverage = band.Coverage;
            if (coverType != EnumCover.Motor)
            {
                // For property covers the damage mean is the deterministic curve Mean and the
                // claim mean is the midpoint of the uniform claim bounds. MotorDamage fills these
                // fields itself.
                result.AnalyticalDamageMeanMean = result.Mean;
                result.AnalyticalDamageMeanVar = 0;
                result.AnalyticalClaimsMeanMean = 0.5f * (result.ClaimsLower + result.ClaimsUpper);
                result.AnalyticalDamageMeanVar = 0;
            }
            return result;
        }

        /// <summary>
        /// Hail sizes below this get an all-zero distribution: zero mean, zero sigma and zero claim
        /// bounds, so both the sampled and the analytical loss come out as zero.
        /// </summary>
        const int PropertyHailSizeCutoff = 3;

        /// <summary>
        /// The claim probability is uniform between ClaimsLower and ClaimsUpper. Damage is that
        /// probability times a damage ratio drawn from the model's shape.
        /// </summary>
        static ClaimDamage DistributionLoss(RfAuHaDistribution dist, IRandomSequence sampler, bool isBusinessInterruption, bool individualRiskMode)
        {
            var claimProb = dist.ClaimsLower + sampler.NextDouble()*(dist.ClaimsUpper - dist.ClaimsLower);
            var claimsAwarded = (float) claimProb;
            if (individualRiskMode)
            {
                // Individual risk mode turns the probability into a Bernoulli outcome: no claim
                // returns zeros, a claim counts as exactly one.
                if (sampler.NextDouble() > claimProb) return new ClaimDamage();
                claimsAwarded = 1;
            }

            if (isBusinessInterruption)
                return new ClaimDamage { ClaimsRatio = claimsAwarded, DamageRatio = (float)(claimsAwarded * (dist.LowerLim + sampler.NextDouble() * (dist.Mean - dist.LowerLim))) };
            // A sigma near zero means no spread, so the curve Mean is used as is. This covers
            // every below-cutoff band, which keeps TruncatedNormalSample away from zero sigma.
            if (Math.Abs(dist.Sigma) < 0.0001) return new ClaimDamage { ClaimsRatio = claimsAwarded, DamageRatio = claimsAwarded * dist.Mean };
            // Lognormal spread around Mean: exp of a normal with zero mean truncated at ±3 sigma.
            // With sigma 0.4 the factor lies between about exp(−1.2) ≈ 0.30 and exp(1.2) ≈ 3.32.
            return new ClaimDamage { ClaimsRatio = claimsAwarded, DamageRatio = (float)(claimsAwarded * (dist.Mean * Math.Exp(TruncatedNormalSample(sampler, 0, dist.Sigma, 3)))) };
        }

        /// <summary>
        /// Closed-form counterpart of DistributionLoss. It treats the claim probability and the
        /// damage value as independent and uses Var(XY) = VarX·VarY + E[X]²·VarY + VarX·E[Y]².
        /// </summary>
        static ClaimDamage AnalyticalDistributionLoss(RfAuHaDistribution dist, bool isBusinessInterruption)
        {
            // Mean and variance of a uniform on [lower, upper]. Example: bounds 0.2 and 0.8 give
            // mean 0.5 and variance 0.36/12 = 0.03.
            var branchProb1 = (dist.ClaimsUpper + dist.ClaimsLower) / 2.0f;
            var branchProb2 = Math.Pow(dist.ClaimsUpper - dist.ClaimsLower, 2) / 12.0;
            if (isBusinessInterruption)
            {
                // The uniform business-interruption value gets the same mean and variance formulas
                // as the claim probability.
                var branchVal1 = (dist.LowerLim + dist.Mean) / 2.0f;
                var branchVal2 = (float)Math.Pow(dist.Mean - dist.LowerLim, 2.0f) / 12.0f;
                return new ClaimDamage {
                    AnalyticalClaimsRatioMean = branchProb1,
                    AnalyticalClaimsRatioVar = (float)(branchProb2),
                    AnalyticalDamageRatioMean = branchProb1 * branchVal1,
                    AnalyticalDamageRatioVar = (float)(branchProb2 * branchVal2 + branchProb1 * branchProb1 * branchVal2 + branchProb2 * branchVal1 * branchVal1) };
            }
            // With no spread the damage value is the constant Mean, so only the claim variance
            // contributes, scaled by Mean².
            if (Math.Abs(dist.Sigma) < 0.0001) return new ClaimDamage {
                AnalyticalClaimsRatioMean = branchProb1,
                AnalyticalClaimsRatioVar = (float)(branchProb2),
                AnalyticalDamageRatioMean = branchProb1 * dist.Mean,
                AnalyticalDamageRatioVar = dist.Mean * dist.Mean * (float)(branchProb2) };
            // exp(σ²/2) is the mean of the lognormal factor, and exp(σ²)(exp(σ²) − 1) is its
            // variance; both are built from exponentialBit.
            var exponentialBit = (float)Math.Exp((dist.Sigma * dist.Sigma) / 2);
            var exponentialBit2 = exponentialBit * exponentialBit * (exponentialBit * exponentialBit - 1);
            var branchVal1B = dist.AnalyticalDamageMeanMean * exponentialBit;
            // Variance of AnalyticalDamageMean times the lognormal factor, from the same product
            // rule, since motor curves give the mean itself a variance.
            var branchVal2B = dist.AnalyticalDamageMeanVar * exponentialBit2 + dist.AnalyticalDamageMeanMean * dist.AnalyticalDamageMeanMean * exponentialBit2 + dist.AnalyticalDamageMeanVar * exponentialBit * exponentialBit;
            return new ClaimDamage {
                AnalyticalClaimsRatioMean = branchProb1,
                AnalyticalClaimsRatioVar = (float)(branchProb2),
                AnalyticalDamageRatioMean = branchProb1 * branchVal1B,
                AnalyticalDamageRatioVar = (float)(branchProb2 * branchVal2B + branchProb1 * branchProb1 * branchVal2B + branchProb2 * branchVal1B * branchVal1B)};
        }

        /// <summary>
        /// Rejection sampling: redraws until the Gaussian lands within numSigmas of the mean, so it
        /// uses a variable number of draws from the sequence. At 3 sigmas about 0.3% of draws are
        /// rejected.
        /// </summary>
        static double TruncatedNormalSample(IRandomSequence sampler, double mean, double sigma, double numSigmas)
        {
            double sample;
            do
            {
                sample = sampler.NextGaussian(mean, sigma);
            }
            while (sample < mean - numSigmas * sigma || sample > mean + numSigmas * sigma);
            return sample;
        }

        /// <summary>
        /// One coefficient pair per age class 0–3, matching AgeClass and the four class columns.
        /// The motor loss ratio for a class is C1·ln(size) + C2.
        /// </summary>
        readonly List<float> _motorLossRatioC1 = new List<float>{0.1351f, 0.2443f, 0.3764f, 0.4233f};
        readonly List<float> _motorLossRatioC2 = new List<float>{-0.084f, -0.1558f, -0.2421f, -0.2526f};

        /// <summary>
        /// Without static vehicles and with known postcode data, it counts cars exposed at the
        /// event's season, weekday and hour and splits them across age classes. It then turns them
        /// into a streak-scaled damage ratio of insured value. Otherwise it falls back to a plain
        /// per-class curve.
        /// </summary>
        RfAuHaDistribution MotorDamage(float size, int postcode, float streak, byte month, bool isWeekday, byte hour, int? yearBuilt,
            bool staticMotorVehicles, IRandomSequence sampler)
        {
            var ageClass = AgeClass(yearBuilt);
            if (!staticMotorVehicles && PostcodeAttributes.Value.ContainsKey(postcode))
            {
                var attr = PostcodeAttributes.Value[postcode];
                var totalNum = attr.NumTotal;
                // A postcode with no cars gives zero damage and zero claims; the claim bounds stay
                // at 1 like every other motor result.
                if (totalNum <= 0) return new RfAuHaDistribution {
                    Mean = 0,
                    Claims = 0,
                    ClaimsLower = 1f,
                    ClaimsUpper = 1f,
                    AnalyticalDamageMeanMean = 0,
                    AnalyticalDamageMeanVar = 0,
                    AnalyticalClaimsMeanMean = 0,
                    AnalyticalClaimsMeanVar = 0};
                // Registered cars scaled by the company adjustment; shelter factors and additional
                // car spaces are applied further down.
                var numCars = attr.CompanyAdjustment*totalNum;
                var aecs = CarSpaces.Value.ContainsKey(postcode)
                    ? CarSpaces.Value[postcode]
                    : new List<AdditionalCarspaces>();
                var carsTot = 0f;
                var carsTotNA = 0f;
                var carsTotAnalyticalVar = 0f;
                foreach (var aec in aecs)
                {

                    // SingleOrDefault needs at most one season of the tag to contain the month,
                    // and throws if two do. No match skips this car space.
                    var season = Carfillings.Value[aec.Tag].Keys.SingleOrDefault(p => Seasons.Value[p].Contains(month));

                    if (season == null) continue;
                    var carspacefilling =
                        Carfillings.Value[aec.Tag][season].SingleOrDefault(
                            c => c.IsWeekday == isWeekday && c.Hour == hour);
                    if (carspacefilling == CarspaceFilling.Emtpy) continue;
                    // actual number in event
                    carsTotNA += carspacefilling.Filling*aec.NumSpaces;
                    if (carspacefilling.EventChance < 1)
                    {
                        // actual number in the event for simulation etc
                        carsTot += sampler.NextDouble() < carspacefilling.EventChance ? carspacefilling.Filling*aec.NumSpaces : 0;
                        // variance for the analytical solution
                        carsTotAnalyticalVar += carspacefilling.Filling*(1.0f - carspacefilling.Filling)*
                                                   aec.NumSpaces*aec.NumSpaces;
                    }
                    else
                        carsTot += carspacefilling.Filling*aec.NumSpaces;
                }

                // Shelter factors reduce the registered cars to those exposed at this hour.
                // Weekdays multiply the first two profiles, other days use the third. The keys
                // list must hold at least three entries.
                var sf0 = ShelterFactors.Value[attr.ShelterKeys[0]];
                var sf1 = ShelterFactors.Value[attr.ShelterKeys[1]];
                var sf2 = ShelterFactors.Value[attr.ShelterKeys[2]];
                if (isWeekday)
                    numCars *= sf0[hour]*sf1[hour];
                else
                    numCars *= sf2[hour];

                // Car spaces are added after shelter scaling, so they are not sheltered. The
                // analytical mean uses expected occupancy, the sampled count uses the drawn
                // occupancy.
                var numCarsAnalyticalMean = numCars + carsTotNA;
                numCars += carsTot;
                var numCarsAnalyticalVar = carsTotAnalyticalVar;
                // Cars are split across age classes in proportion to their registered counts,
                // n/total. Variances scale by that share squared. tScaled therefore equals numCars
                // up to rounding.
                var numTotCars = attr.NumAgeClass.Select(n => numCars * n / totalNum).ToList();
                var numTotCarsAnalyticalMean = attr.NumAgeClass.Select(n => numCarsAnalyticalMean * n / totalNum).ToList();
                var numTotCarsAnalyticalVar = attr.NumAgeClass.Select(n => numCarsAnalyticalVar * n * n / (totalNum * totalNum)).ToList();
                var tScaled = numTotCars.Sum();
                var tScaledAnalyticalMean = numTotCarsAnalyticalMean.Sum();
                var tScaledAnalyticalVar = numTotCarsAnalyticalVar.Sum();
                var logSize = (float) Math.Log(size);
                var muCarsAgeAnalyticalMean = 0.0f;
                var muCarsAgeClassAnalyticalVar = 0.0f;
                float muCars;
                float orig;
                // Unknown build year weighs every class by its loss ratio times insured value and
                // divides by the total insured value. A known class uses only that class's cars
                // and value.
                if (ageClass < 0)
                {
                    var ageWeights = numTotCars.Select((n, i) => (_motorLossRatioC1[i] * logSize + _motorLossRatioC2[i]) * attr.AgeClassAsi[i]).ToList();
                    muCars = numTotCars.Select((n, i) => n * ageWeights[i]).Sum();
                    orig = attr.Tsi;
                    muCarsAgeAnalyticalMean = numTotCarsAnalyticalMean.Select((n, i) => n * ageWeights[i]).Sum();
                    muCarsAgeClassAnalyticalVar = numTotCarsAnalyticalVar.Select((n, i) => n * ageWeights[i] * ageWeights[i]).Sum();
                }
                else
                {
                    var ageWeight = (_motorLossRatioC1[ageClass] * logSize + _motorLossRatioC2[ageClass]) * attr.AgeClassAsi[ageClass];
                    muCars = numTotCars[ageClass] * ageWeight;
                    orig = attr.AgeClassAsi[ageClass] * attr.NumAgeClass[ageClass];
                    muCarsAgeAnalyticalMean = numTotCarsAnalyticalMean[ageClass] * ageWeight;
                    muCarsAgeClassAnalyticalVar = numTotCarsAnalyticalVar[ageClass] * ageWeight * ageWeight;
                }
                // Example: 100 registered cars, adjustment 1, no car spaces and a weekend factor
                // of 0.5 give 50 exposed cars; with streak 0.8, claims = 0.8 × 50 / 100 = 0.4.
                var claims = streak * tScaled / totalNum;
                return new RfAuHaDistribution {
                    Mean = streak*muCars/orig,
                    Claims = claims,
                    ClaimsLower = 1f,
                    ClaimsUpper = 1f,
                    AnalyticalDamageMeanMean = streak * muCarsAgeAnalyticalMean / orig,
                    AnalyticalDamageMeanVar = streak * (muCarsAgeClassAnalyticalVar / orig) * (streak / orig),
                    AnalyticalClaimsMeanMean = streak * tScaledAnalyticalMean / totalNum,
                    AnalyticalClaimsMeanVar = streak*streak*tScaledAnalyticalVar/(totalNum*totalNum) } ;
            }
            // Fallback without postcode data: an unknown year takes class 0's curve. Example: size
            // 5 (ln ≈ 1.609) gives 0.1351 × 1.609 − 0.084 ≈ 0.133, with one claim.
            if (ageClass < 0) ageClass = 0;
            var logSizeC = (float) Math.Log(size);
            var mu = _motorLossRatioC1[ageClass]*logSizeC + _motorLossRatioC2[ageClass];
            return new RfAuHaDistribution { Mean = mu, Claims = 1, ClaimsLower = 1f, ClaimsUpper = 1f,  AnalyticalDamageMeanMean = mu, AnalyticalDamageMeanVar = 0, AnalyticalClaimsMeanMean = 1, AnalyticalClaimsMeanVar = 0 };
        }

        /// <summary>
        /// Maps build year to the four motor age classes, newest first: 2015 → 0, 2010 → 1, 2005 →
        /// 2, 2003 or earlier → 3. Null or 0 gives −1, meaning unknown.
        /// </summary>
        static int AgeClass(int? yearBuilt)
        {
            if (yearBuilt == null || yearBuilt == 0) return -1;
            if (yearBuilt > 2012) return 0;
            if (yearBuilt > 2007) return 1;
            if (yearBuilt > 2003) return 2;
            return 3;
        }

        /// <summary>
        /// Building and contents get sigmoid mean and claim-bound curves in hail size with sigma
        /// 0.4. Residential business interruption keeps zero mean, zero bounds and zero LowerLim,
        /// so it yields no loss.
        /// </summary>
        static RfAuHaDistribution ResidentialDamage(float size, EnumCover cover)
        {
            var result = new RfAuHaDistribution();
            if (size < PropertyHailSizeCutoff) return result;
            result.Sigma = 0.4f;
            switch (cover)
            {
                case EnumCover.Building:
                    // Example: at size 3 the mean is 0.074 / (1 + e^(0.65·3.6)) ≈ 0.074 / 11.4 ≈
                    // 0.0065; at the midpoint size 6.6 it is 0.037.
                    result.Mean = Sigmoid(0.074, 0.65, 6.6, size);
                    result.ClaimsLower = Sigmoid(0.57, 0.96, 8.1, size);
                    result.ClaimsUpper = Sigmoid(1.00, 0.76, 6.3, size);
                    break;
                case EnumCover.Contents:
                    result.Mean = Sigmoid(0.17, 0.41, 8.8, size);
                    result.ClaimsLower = Sigmoid(0.13, 0.84, 9.3, size);
                    result.ClaimsUpper = Sigmoid(0.51, 0.44, 8.9, size);
                    break;
                case EnumCover.BusinessInterruption:
                    result.Mean = 0;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("cover");
            }
            return result;
        }

        /// <summary>
        /// Building and contents share the same mean and lower claim curve and differ only in the
        /// upper claim curve. Business interruption adds a LowerLim curve for the uniform damage
        /// range.
        /// </summary>
        static RfAuHaDistribution CommercialDamage(float size, EnumCover cover)
        {
            var result = new RfAuHaDistribution();
            if (size < PropertyHailSizeCutoff) return result;
            result.Sigma = 0.4f;
            switch (cover)
            {
                case EnumCover.Building:
                    result.Mean = Sigmoid(0.1, 0.2, 7.8, size);
                    result.ClaimsLower = Sigmoid(0.12, 0.6, 10, size);
                    result.ClaimsUpper = Sigmoid(0.35, 0.35, 6, size);
                    break;
                case EnumCover.Contents:
                    result.Mean = Sigmoid(0.1, 0.2, 7.8, size);
                    result.ClaimsLower = Sigmoid(0.12, 0.6, 10, size);
                    result.ClaimsUpper = Sigmoid(0.34, 0.35, 6, size);
                    break;
                case EnumCover.BusinessInterruption:
                    result.LowerLim = Sigmoid(0.09,0.19,9,size);
                    result.Mean = Sigmoid(0.21, 0.21, 9.5, size);
                    result.ClaimsLower = Sigmoid(0.005, 0.6, 10, size);
                    result.ClaimsUpper = Sigmoid(0.05, 0.46, 7, size);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("cover");
            }
            return result;
        }

        /// <summary>
        /// Building and contents use identical curves. Business interruption has LowerLim and Mean
        /// rising steeply near sizes 40 and 17 with only a 0.1 ceiling.
        /// </summary>
        static RfAuHaDistribution IndustrialDamage(float size, EnumCover cover)
        {
            var result = new RfAuHaDistribution();
            if (size < PropertyHailSizeCutoff) return result;
            result.Sigma = 0.4f;
            switch (cover)
            {
                case EnumCover.Building:
                    result.Mean = Sigmoid(0.08, 0.23, 11.4, size);
                    result.ClaimsLower = Sigmoid(0.3, 0.8, 9.5, size);
                    result.ClaimsUpper = Sigmoid(0.95, 0.35, 5.4, size);
                    break;
                case EnumCover.Contents:
                    result.Mean = Sigmoid(0.08, 0.23, 11.4, size);
                    result.ClaimsLower = Sigmoid(0.3, 0.8, 9.5, size);
                    result.ClaimsUpper = Sigmoid(0.95, 0.35, 5.4, size);
                    break;
                case EnumCover.BusinessInterruption:
                    result.LowerLim = Sigmoid(0.1, 0.05, 40, size);
                    result.Mean = Sigmoid(0.1, 0.05, 17, size);                                                  
                    result.ClaimsLower = Sigmoid(0.005, 0.6, 10, size);
                    result.ClaimsUpper = Sigmoid(0.05, 0.46, 7, size);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("cover");
            }
            return result;
        }

        /// <summary>
        /// Logistic curve with ceiling a, steepness b and midpoint c: it returns a/2 at hailSize =
        /// c and approaches a for large sizes.
        /// </summary>
        static float Sigmoid(double a, double b, double c, double hailSize)
        {
            return (float) (a/(1 + Math.Exp(-b*(hailSize - c))));
        }

        /// <summary>
        /// Straight line m·hailSize + b in hail size.
        /// </summary>
        static float Linear(float m, float b, float hailSize)
        {
            return m*hailSize + b;
        }
    }
}
