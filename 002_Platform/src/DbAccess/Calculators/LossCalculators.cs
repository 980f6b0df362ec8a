/*
 * Builds the loss calculator for a peril and country taken from a LossCalculationSpec, pairing
 * each calculator with a new damage model. GetLossCalculator first picks an exposure loader by the
 * loader conduit's DbBrand and then chooses the calculator. GetLossCalculatorForHost takes a
 * loader that is already built, records the event conduit in the shared
 * Countries.PerilsDependentDatabaseConduits map, and sets HostCalculator on the damage model. Both
 * accept the same set: hail, bushfire, riverine flood and cyclone for "au", and quake for "au" or
 * "nz". Any other combination throws ArgumentOutOfRangeException.
 */
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{

    public static class LossCalculators
    {

        /// <summary>
        /// Use this to get the right event loader to calculate one of the five national peril + one overseas damage models
        /// For use with typical access to databases, not for use with the Platform, 
        /// See GetLossCalculatorForHost for Platform use
        /// </summary>
        /// <param name="conduitService">conduit to the event databases, used by severity modules</param>
        /// <param name="loaderService">conduit to the exposure database, used by the exposure loader</param>
        /// <param name="spec">spec</param>
        /// <returns></returns>
        public static UniLossCalculatorBase GetLossCalculator(ConduitService conduitService, ConduitService loaderService, LossCalculationSpec spec)
        {
            // Every case either assigns the loader or throws, so it is definitely assigned before
            // the peril switch reads it.
            IExposureLoader exposureLoader;
            switch (loaderService.DbBrand)
            {
                case EnumDbBrand.FlatFileReader:
                    // The flat-file loader takes no table name, while the Sqlite and SqlServer
                    // loaders read spec.Portfolio.ExposureTableName, so Portfolio must be set for
                    // those two brands.
                    exposureLoader = new ExposureFileLoader(loaderService, spec.BatchExposureSize,spec.Parameters);
                    break;
                case EnumDbBrand.Sqlite:
                    exposureLoader = new ExposureSqliteLoader(loaderService, spec.BatchExposureSize, spec.Portfolio.ExposureTableName, spec.Parameters);
                    break;
                case EnumDbBrand.SqlServer:
                    exposureLoader = new ExposureLoader(loaderService, spec.BatchExposureSize, spec.Portfolio.ExposureTableName, spec.Parameters);
                    break;
                default:
                    // The loader brand is checked before the peril, so an unsupported brand throws
                    // ArgumentException even when the peril and country are valid.
                    throw new System.ArgumentException("Unsupported exposure loader conduit");

            }

            // Country codes are compared with string ==, which is ordinal and case-sensitive, so
            // "AU" is rejected where "au" is accepted.
            switch (spec.EventSet.Peril)
            {
                case EnumPeril.RiverineFlood:
                    // The one-string ArgumentOutOfRangeException constructor takes that string as
                    // the parameter name, not as the message.
                    if (spec.EventSet.CountryCode != "au")
                        throw new System.ArgumentOutOfRangeException("eventSetDescriptor.CountryCode");
                    return new FloodAusCalculator(conduitService, exposureLoader, spec, new FloodAusWaterDamage());

                case EnumPeril.Bushfire:
                    if (spec.EventSet.CountryCode != "au")
                        throw new System.ArgumentOutOfRangeException("eventSetDescriptor.CountryCode");
                    return new FireAus3Calculator(conduitService, exposureLoader, spec, new FireAus3FireDamage());

                case EnumPeril.Hail:
                    if (spec.EventSet.CountryCode != "au")
                        throw new System.ArgumentOutOfRangeException("eventSetDescriptor.CountryCode");
                    return new HailAusCalculator(conduitService, exposureLoader, spec, new HailAusHailDamage());

                // Quake is the only peril with two countries: "au" is tried first, then "nz", and
                // any other code, "jp" for example, falls through to the throw.
                case EnumPeril.Quake:
                    if (spec.EventSet.CountryCode == "au")
                        return new QuakeAusCalculator(conduitService, exposureLoader, spec, new QuakeAusShakeDamage());
                    if (spec.EventSet.CountryCode == "nz")
                        return new QuakeNzCalculator(conduitService, exposureLoader, spec, new QuakeNzDamage());
                    // no damage model for japanese quakes
                    throw new System.ArgumentOutOfRangeException("eventSetDescriptor.CountryCode");

                case EnumPeril.Cyclone:
                    if (spec.EventSet.CountryCode != "au")
                        throw new System.ArgumentOutOfRangeException("eventSetDescriptor", "Invalid CountryCode for this peril");
                    return new CyclAusCalculator(conduitService, exposureLoader, spec, new CyclAusWindDamage());

                default:
                    // Any peril not listed above ends up here, whatever its country code.
                    throw new System.ArgumentOutOfRangeException("eventSetDescriptor", "Unknown Peril type");
            }
        }

        /// <summary>
        /// Use this to get the calculators optimised to work with the platform
        /// </summary>
        /// <param name="conduitService"></param>
        /// <param name="loader"></param>
        /// <param name="spec"></param>
        /// <param name="hostCalculator"></param>
        /// <returns></returns>
        public static UniLossCalculatorBase GetLossCalculatorForHost(ConduitService conduitService, IExposureLoader loader, LossCalculationSpec spec, HostCalculatorBase hostCalculator)
        {
            // This registration runs before the peril and country are checked, so it still happens
            // when the switch below then throws.
            Countries.PerilsDependentDatabaseConduits[new ModelDescriptor { Peril = spec.EventSet.Peril, Country = spec.EventSet.CountryCode }] = conduitService;

            // The cases come in a different order from GetLossCalculator, but the accepted peril
            // and country pairs are the same.
            switch (spec.EventSet.Peril)
            {
                case EnumPeril.Hail:
                    if (spec.EventSet.CountryCode != "au")
                        throw new System.ArgumentOutOfRangeException("eventSetDescriptor.CountryCode");
                    // The object initializer sets HostCalculator on the damage model;
                    // GetLossCalculator builds the same models without setting it.
                    return new HailAusCalculator(conduitService, loader, spec, new HailAusHailDamage { HostCalculator = hostCalculator });

                case EnumPeril.Bushfire:
                    if (spec.EventSet.CountryCode != "au")
                        throw new System.ArgumentOutOfRangeException("eventSetDescriptor.CountryCode");
                    return new FireAus3Calculator(conduitService, loader, spec, new FireAus3FireDamage { HostCalculator = hostCalculator });

                case EnumPeril.RiverineFlood:
                    if (spec.EventSet.CountryCode != "au")
                        throw new System.ArgumentOutOfRangeException("eventSetDescriptor.CountryCode");
                    return new FloodAusCalculator(conduitService, loader, spec, new FloodAusWaterDamage {HostCalculator = hostCalculator });

                case EnumPeril.Cyclone:
                    if (spec.EventSet.CountryCode != "au")
                        throw new System.ArgumentOutOfRangeException("eventSetDescriptor.CountryCode");
                    return new CyclAusCalculator(conduitService, loader, spec, new CyclAusWindDamage { HostCalculator = hostCalculator });

                case EnumPeril.Quake:
                    // A nested switch on the country code; a "jp" quake reaches the inner default
                    // and throws there.
                    switch (spec.EventSet.CountryCode)
                    {
                        case "nz":
                            return new QuakeNzCalculator(conduitService, loader, spec, new QuakeNzDamage { HostCalculator = hostCalculator });
                        case "au":
                            return new QuakeAusCalculator(conduitService, loader, spec, new QuakeAusShakeDamage { HostCalculator = hostCalculator });
                        default:
                            // The message reports the peril even though the country code is what
                            // failed to match.
                            throw new System.ArgumentOutOfRangeException("eventSetDescriptor", "Unknown or unimplemented peril: " + spec.EventSet.Peril);
                    }
                default:
                    throw new System.ArgumentOutOfRangeException("eventSetDescriptor", "Unknown or unimplemented peril: " + spec.EventSet.Peril);
            }
        }
    }
 }
