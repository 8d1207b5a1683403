using System;

namespace DalnoVan.Updater.Shared.Extensions
{
	public static class VersionExtensions
	{
		#region Constants

		/// <summary>
		/// new Version() is 0.0, so every real version compares greater than Empty.
		/// </summary>
		public static Version Empty = new Version();

		#endregion

		#region Methods

		public static bool BetweenOrEqual( Version version, Version minVersion, Version maxVersion )
		{
			return ( version >= minVersion && version <= maxVersion );
		}

		public static bool ForRelease( Version version )
		{
			// The revision is -1 when only three parts were given, for example "1.2.3" is a
			// release version.
			return ( version.Revision < 0 );
		}

		public static Version GetReleaseVersion( Version version )
		{
			// A version of two parts, such as Empty, has a Build of -1 and is release version x.y.0.
			return new Version( version.Major, version.Minor, Math.Max( version.Build, 0 ) );
		}

		#endregion
	}
}
