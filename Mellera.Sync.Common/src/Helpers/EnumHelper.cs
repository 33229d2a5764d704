/*
 * Parses enum names case-insensitively; the two-argument form returns the default on any failure,
 * including null input.
 */
using System;

namespace Mellera.Sync.Common.Helpers
{
	public static class EnumHelper
    {
		public static T ParseEnum<T>(string value)
		{
			return (T)Enum.Parse(typeof(T), value, true);
		}

		public static T ParseEnum<T>(string value, T defaultValue)
		{
			var result = defaultValue;
			try
			{
				result = ParseEnum<T>(value);
			}
			catch (Exception)
			{
			}

			return result;
		}
	}
}
