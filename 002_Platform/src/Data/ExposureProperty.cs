using System;

namespace Risk.Platform.Data
{
	/// <summary>
	/// Host properties of an exposure's losses: the currency of its covers
	/// </summary>
	[Serializable]
	public class ExposureProperty : HostProperties
	{
		/// <summary>
		/// A public field, so it is serialized together with the rest of the class.
		/// </summary>
		public string Currency;
	}
}
