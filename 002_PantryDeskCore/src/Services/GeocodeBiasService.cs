using System.Globalization;

using Microsoft.Data.Sqlite;

using PantryDeskCore.Data;

namespace PantryDeskCore.Services;

/// <summary>
/// Provides street-address-based geocode bias coordinates.
/// </summary>
public static class GeocodeBiasService {
	/// <summary>
	/// Returns the cached coordinates for the configured street_address, or null if no
	/// bias coordinates are currently cached.
	/// </summary>
	public static GeocodeCoordinates? GetCachedBias() {
		try {
			using var connection = DatabaseManager.GetConnection();
			return ReadCachedBias(connection);
		}
		catch {
			// Any database error is treated as "no bias cached".
			return null;
		}
	}

	/// <summary>
	/// Ensures that coordinates for the configured street_address are cached.
	/// If the street address is empty, the cached coordinates are cleared.
	/// If the street address has changed since the last cache, re-geocodes and updates the cache.
	/// If the geocoding fails, the cached coordinates are cleared.
	/// </summary>
	public static async Task EnsureBiasCachedAsync(CancellationToken cancellationToken = default) {
		try {
			using var connection = DatabaseManager.GetConnection();
			var addressValue = ConfigRepository.GetValue(connection, "street_address");
			if (string.IsNullOrWhiteSpace(addressValue)) {
				ClearCachedBias(connection);
				return;
			}

			var trimmedAddress = addressValue.Trim();
			var cachedSource = ConfigRepository.GetValue(connection, "geocode_bias_source_address");
			// The cache counts as current only when both coordinates parse and the stored source
			// equals the trimmed address exactly, so any change in case or inner spacing triggers
			// a new lookup.
			if (ReadCachedBias(connection) != null && string.Equals(trimmedAddress, cachedSource, StringComparison.Ordinal)) {
				return;
			}

			var coords = await GeocodingService.GeocodeToCoordinatesAsync(trimmedAddress, cancellationToken).ConfigureAwait(false);
			if (coords == null) {
				ClearCachedBias(connection);
				return;
			}

			ConfigRepository.SetValue(connection, "geocode_bias_latitude", coords.Latitude.ToString(CultureInfo.InvariantCulture));
			ConfigRepository.SetValue(connection, "geocode_bias_longitude", coords.Longitude.ToString(CultureInfo.InvariantCulture));
			// The source address is written last, so if an earlier write throws, the mismatch
			// forces a re-geocode on the next call.
			ConfigRepository.SetValue(connection, "geocode_bias_source_address", trimmedAddress);
		}
		catch (OperationCanceledException) {
			throw;
		}
		catch {
			// Ignore unexpected errors.
		}
	}

	/// <summary>
	/// Fires a background task to refresh the geocode bias cache. This does not block the caller.
	/// </summary>
	public static void RefreshBiasInBackground() {
		_ = Task.Run(async () => {
			try {
				await EnsureBiasCachedAsync().ConfigureAwait(false);
			}
			catch {
				// Swallow unexpected errors in background refresh.
			}
		});
	}

	private static GeocodeCoordinates? ReadCachedBias(SqliteConnection connection) {
		var latitudeValue = ConfigRepository.GetValue(connection, "geocode_bias_latitude");
		var longitudeValue = ConfigRepository.GetValue(connection, "geocode_bias_longitude");
		if (string.IsNullOrWhiteSpace(latitudeValue) || string.IsNullOrWhiteSpace(longitudeValue)) {
			return null;
		}

		// Invariant culture matches how the values are written, so "47.6" round-trips even under a
		// comma-decimal locale.
		if (!double.TryParse(latitudeValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
			|| !double.TryParse(longitudeValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude)) {
			return null;
		}

		return new GeocodeCoordinates(latitude, longitude);
	}

	private static void ClearCachedBias(SqliteConnection connection) {
		// Empty values make ReadCachedBias return null.
		ConfigRepository.SetValue(connection, "geocode_bias_latitude", string.Empty);
		ConfigRepository.SetValue(connection, "geocode_bias_longitude", string.Empty);
		ConfigRepository.SetValue(connection, "geocode_bias_source_address", string.Empty);
	}
}
