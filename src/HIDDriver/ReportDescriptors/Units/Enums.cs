namespace BelsaLio.HIDDriver.ReportDescriptors.Units
{
	/// <summary>
	/// Maps to Table 17.
	/// </summary>
	public enum UnitSystem
	{
		/// <summary>
		/// The order follows the nibble values of the Unit item's system field, with None at 0.
		/// </summary>
		None,
		SILinear,
		SIRotation,
		EnglishLinear,
		EnglishRotation
	}
	
	/// <summary>
	/// Maps to Table 22.
	/// </summary>
	public enum LengthUnit
	{
		/// <summary>
		/// Each name pairs with the UnitSystem of the same position. For example, Radians is the
		/// length unit for SIRotation.
		/// </summary>
		None,
		Centimeter,
		Radians,
		Inch,
		Degrees
	}
	
	/// <summary>
	/// Maps to Table 23.
	/// </summary>
	public enum MassUnit
	{
		None,
		Gram,
		Slug
	}
	
	/// <summary>
	/// Maps to Table 24.
	/// </summary>
	public enum TimeUnit
	{
		None,
		Seconds
	}
	
	/// <summary>
	/// Maps to Table 25.
	/// </summary>
	public enum TemperatureUnit
	{
		None,
		Kelvin,
		Fahrenheit
	}
	
	/// <summary>
	/// Maps to Table 26.
	/// </summary>
	public enum CurrentUnit
	{
		None,
		Ampere
	}

	/// <summary>
	/// Maps to Table 27.
	/// </summary>
	public enum LuminousIntensityUnit
	{
		None,
		Candela
	}
}
