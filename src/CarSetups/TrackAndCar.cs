using App.Telemetry;
using ProtoBuf;

namespace CarSetups {
	/// <summary>
	/// A track, its layout (empty for a track without layouts) and a car, as the game names them.
	/// The ProtoMember numbers are the wire layout.
	/// </summary>
	[ProtoContract]
	public class TrackAndCar {
		[ProtoMember(1)]
		public string TrackId;
		[ProtoMember(2)]
		public string TrackLayout;
		[ProtoMember(3)]
		public string CarId;

		public TrackAndCar() {
		}

		public TrackAndCar(string trackId, string trackLayout, string carId) {
			TrackId = trackId;
			TrackLayout = trackLayout;
			CarId = carId;
		}

		public TrackAndCar(TrackAndCar other) {
			if (other == null) {
				Log.K();
				return;
			}
			TrackId = other.TrackId;
			TrackLayout = other.TrackLayout;
			CarId = other.CarId;
		}

		/// <summary>
		/// A track and a car are needed; the layout may be empty.
		/// </summary>
		public bool IsValid() {
			return StringHelper.IsNotEmpty(TrackId) && StringHelper.IsNotEmpty(CarId);
		}

		/// <summary>
		/// Ids are compared exactly; a null layout and an empty one are the same layout.
		/// </summary>
		public bool Matches(string trackId, string trackLayout, string carId) {
			return StringHelper.AreEqual(TrackId, trackId) && StringHelper.AreEqual(TrackLayout ?? "", trackLayout ?? "") && StringHelper.AreEqual(CarId, carId);
		}

		public bool Matches(TrackAndCar other) {
			if (other == null) {
				Log.K();
				return false;
			}
			return Matches(other.TrackId, other.TrackLayout, other.CarId);
		}

		/// <summary>
		/// "track" or "track (layout)".
		/// </summary>
		public string GetTrackDescription() {
			return StringHelper.IsEmpty(TrackLayout) ? StringHelper.b(TrackId) : TrackId + " (" + TrackLayout + ")";
		}

		public override string ToString() {
			return TrackNameFormatter.a(TrackId, TrackLayout, CarId);
		}
	}

	public static class TrackNameFormatter {
		/// <summary>
		/// "track - car" or "track (layout) - car".
		/// </summary>
		public static string a(string trackName, string trackConfig, string carName) {
			return StringHelper.b(trackName) + (StringHelper.IsEmpty(trackConfig) ? "" : " (" + trackConfig + ")") + " - " + StringHelper.b(carName);
		}
	}
}
