using System;

namespace BelsaLio.HIDDriver.ReportDescriptors
{
	/// <summary>
	/// Maps to Section 6.2.2.
	/// </summary>
	public enum ItemType : byte
	{
		/// <summary>
		/// These values are the 2-bit item type field of a HID short item prefix.
		/// </summary>
		Main = 0,
		Global = 1,
		Local = 2,
		Reserved = 3
	}
	
	/// <summary>
	/// Maps to Section 6.2.2.4.
	/// </summary>
	public enum GlobalItemTag : byte
	{
		/// <summary>
		/// The tag values are the 4-bit tag field of a HID short item prefix. Do not renumber them.
		/// </summary>
		UsagePage       = 0,
        LogicalMinimum  = 1,
        LogicalMaximum  = 2,
        PhysicalMinimum = 3,
		PhysicalMaximum = 4,
		UnitExponent    = 5,
		Unit            = 6,
		ReportSize      = 7,
		ReportID        = 8,
		ReportCount     = 9,
		Push            = 10,
		Pop             = 11
	}

	/// <summary>
	/// Maps to Section 6.2.2.7.
	/// </summary>	
	public enum LocalItemTag : byte
	{
        /// <summary>
        /// Maps to Table 15.
        /// </summary>
        /// <remarks>
        /// The Usage Id and Usage Page
        /// can be concatenated for
        /// extended Usages.
        /// </remarks>
        Usage            = 0,
        UsageMinimum     = 1,
        UsageMaximum     = 2,
        DesignatorIndex  = 3,
        DesignatorMinimum= 4,
        DesignatorMaximum= 5,
        /// <summary>
        /// Value 6 is skipped because it is not assigned.
        /// </summary>
        StringIndex      = 7,
        StringMinimum    = 8,
        StringMaximum    = 9,
		Delimiter        = 10
	}
	

	/// <summary>
	/// Maps to Section 6.2.2.6.
	/// </summary>
	public enum MainItemTag : byte
	{
        /// <summary>
        /// Main item tags 0 to 7 are not used; the numbering starts at 8.
        /// </summary>
        Input            = 8,
		Output           = 9,
		Collection       = 10,
		Feature          = 11,
		EndCollection    = 12
	}

	/// <summary>
	/// Maps to Table 19.
	/// </summary>
	[Flags]
	public enum DataMainItemFlags : uint
	{
		/// <summary>
		/// Each flag is one bit of the Input, Output or Feature item data, with bit 0 first.
		/// </summary>
		None            = 0,
		Constant        = 1 << 0,
		Variable        = 1 << 1,
		Relative        = 1 << 2,
		Wrap            = 1 << 3,
		Nonlinear       = 1 << 4,
		NoPreferred     = 1 << 5,
		NullState       = 1 << 6,
		Volatile        = 1 << 7,
		BufferedBytes   = 1 << 8
	}
	
	/// <summary>
	/// Maps to Table 20.
	/// </summary>
	public enum CollectionType : byte
	{
		/// <summary>
		/// These numbers are the data values of a Collection item.
		/// </summary>
		Physical    = 0,
		Application = 1,
		Logical     = 2,
		Report      = 3,
		NamedArray  = 4,
		UsageSwitch = 5,
		UsageModifier = 6
	}
}
