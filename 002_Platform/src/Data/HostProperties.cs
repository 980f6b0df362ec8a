using System;

namespace Risk.Platform.Data
{
	/// <summary>
	/// Properties a host attaches to the losses of a location
	/// </summary>
	[Serializable]
	public abstract class HostProperties
	{
	}
}
