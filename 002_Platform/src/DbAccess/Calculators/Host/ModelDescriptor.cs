/*
 * Identifies a hazard model by peril and country, and maps peril/country pairs, code names and
 * calculator instances to one of six fixed descriptors. Equality ignores CodeName, so a descriptor
 * built with only Peril and Country equals the matching fixed one and can recover its code name
 * through InfereCodeName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators.Host
{
	public class ModelDescriptor
	{
		public static readonly ModelDescriptor HailAUS = new ModelDescriptor() { Peril = EnumPeril.Hail, Country = "au", CodeName = "hailaus" };
		public static readonly ModelDescriptor FloodAUS = new ModelDescriptor() { Peril = EnumPeril.RiverineFlood, Country = "au", CodeName = "floodaus" };
		public static readonly ModelDescriptor CyclAUS = new ModelDescriptor() { Peril = EnumPeril.Cyclone, Country = "au", CodeName = "cyclaus" };
		public static readonly ModelDescriptor FireAUS = new ModelDescriptor() { Peril = EnumPeril.Bushfire, Country = "au", CodeName = "fireaus" };
		public static readonly ModelDescriptor QuakeAUS = new ModelDescriptor() { Peril = EnumPeril.Quake, Country = "au", CodeName = "quakeaus" };
		public static readonly ModelDescriptor QuakeNZ = new ModelDescriptor() { Peril = EnumPeril.Quake, Country = "nz", CodeName = "quakenz" };
		public static readonly List<ModelDescriptor> SupportedModels = new List<ModelDescriptor>() { HailAUS, FloodAUS, FireAUS, CyclAUS, QuakeAUS, QuakeNZ };

		public EnumPeril Peril;
		public string Country;
		public string CodeName;

		/// <summary>
		/// The country code is compared case-insensitively. "nz" is accepted only with Quake and
		/// "au" with five perils, so ("AU", Cyclone) gives CyclAUS while ("nz", Hail) falls through
		/// to the exception.
		/// </summary>
		public static ModelDescriptor EnumPerilToModel(EnumPeril peril, string countryCode)
		{
			if (countryCode.ToLower() == "nz" && peril == EnumPeril.Quake)
			{
				return QuakeNZ;
			}
			else if (countryCode.ToLower() == "au")
			{
				switch (peril)
				{
					case EnumPeril.Bushfire:
						return FireAUS;
					case EnumPeril.Cyclone:
						return CyclAUS;
					case EnumPeril.Hail:
						return HailAUS;
					case EnumPeril.Quake:
						return QuakeAUS;
					case EnumPeril.RiverineFlood:
						return FloodAUS;
				}
			}
			throw new ArgumentException("Unsupported Model or invalid country/model combination");
		}

		/// <summary>
		/// Matches the six code names exactly and case-sensitively, in SupportedModels order.
		/// </summary>
		public static ModelDescriptor CodeNameToModel(string codeName)
		{
			foreach (var m in SupportedModels)
			{
				if (m.CodeName == codeName)
				{
					return m;
				}
			}
			throw new ArgumentException("Unsupported Model or invalid CodeName");
		}

		/// <summary>
		/// Uses type tests, so a subclass of a listed calculator maps to the same descriptor as its
		/// base.
		/// </summary>
		public static ModelDescriptor InstanceToModel(UniLossCalculatorBase calculator)
		{
			if (calculator is FireAus3Calculator)
			{
				return FireAUS;
			}
			else if (calculator is FloodAusCalculator)
			{
				return FloodAUS;
			}
			else if (calculator is CyclAusCalculator)
			{
				return CyclAUS;
			}
			else if (calculator is HailAusCalculator)
			{
				return HailAUS;
			}
			else if (calculator is QuakeAusCalculator)
			{
				return QuakeAUS;
			}
			else if (calculator is QuakeNzCalculator)
			{
				return QuakeNZ;
			}
			throw new ArgumentException("Unsupported Model or invalid calculator instance");
		}

		/// <summary>
		/// Compares Peril and lower-cased Country only; GetHashCode combines the same two parts, so
		/// equal descriptors hash alike as keys in CalcProgress.
		/// </summary>
		public override bool Equals(object obj)
		{
			return obj is ModelDescriptor && ((ModelDescriptor)obj).Peril == Peril && ((ModelDescriptor)obj).Country.ToLower() == Country.ToLower();
		}

		public override int GetHashCode()
		{
			return Peril.GetHashCode() ^ Country.ToLower().GetHashCode();
		}

		/// <summary>
		/// Fills CodeName if needed, then capitalises the first letter and upper-cases the country
		/// suffix: "hailaus" becomes "H" + "ailAUS" = "HailAUS", and "quakenz" becomes "QuakeNZ".
		/// </summary>
		public override string ToString()
		{
			InfereCodeName();
			return CodeName.First().ToString().ToUpper() + CodeName.Substring(1).Replace("aus", "AUS").Replace("nz", "NZ");
		}

		/// <summary>
		/// Returns the existing CodeName, or copies it from the supported model equal to this one;
		/// if none is equal, it stays null.
		/// </summary>
		public string InfereCodeName()
		{
			if (CodeName != null)
			{
				return CodeName;
			}
			foreach (var m in SupportedModels)
			{
				if (Equals(m))
				{
					CodeName = m.CodeName;
				}
			}
			return CodeName;
		}
	}
}
