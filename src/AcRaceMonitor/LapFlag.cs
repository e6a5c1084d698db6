/*
 * Declares the LapFlag and WeatherKind enums, which GraphicsPage marshals as ints.
 */
namespace AcRaceMonitor
{
	public enum LapFlag
	{
		NoFlag = 0,
		NoFlagAlt = 1,
		Yellow = 2,
		YellowAlt = 3
	}
	public enum WeatherKind
	{
		Clear = 0,
		ClearAlt = 1,
		Cloudy = 2,
		CloudyAlt = 3,
		Rain = 4,
		RainAlt = 5,
		Storm = 6
	}
}
