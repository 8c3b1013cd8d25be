namespace BelsaLio.Utilities
{
	/// <summary>
	/// Device Utilities
	/// </summary>
	public class ZalreviaDeviceUtilities
	{
		/// <summary>
		/// The USB vendor ID
		/// </summary>
		public const int EVDATIX_DEVICE_VENDOR_ID = 0x2E92;

		/// <summary>
		/// The DensiCHEK Peripherals product IDs:
		/// </summary>
		public const int DENSICHEK_BOOTLOADER_PRODUCT_ID = 0x00;
		public const int DENSICHEK_PRODUCT_ID = 0x1000;
		public const int DENSICHEK_MASS_STORAGE_PRODUCT_ID = 0x1001;

		/// <summary>
		/// The invalid product id.
		/// </summary>
		public const int INVALID_PRODUCT_ID = 0xFFFF;

		/// <summary>
		/// Gets the ZalreviaDevice from the given product ID
		/// </summary>
		/// <param name="productID">Product ID of the device. Should be the non-bootloader product ID</param>
		/// <returns>The matching ZalreviaDevice. If unknown passed in, returns ZalreviaDevice.Unknown</returns>
		public static ZalreviaDevice getDeviceFromProductID(int productID)
		{
			ZalreviaDevice device = ZalreviaDevice.Unknown;

			switch (productID)
			{
				// The bootloader and normal IDs both map to DensiCHEK, but the mass storage ID
				// does not: 0x1001 gives Unknown, as do -1 and INVALID_PRODUCT_ID.
				case DENSICHEK_BOOTLOADER_PRODUCT_ID:
				case DENSICHEK_PRODUCT_ID:
					device = ZalreviaDevice.DensiCHEK;
					break;
			}

			return device;
		}

		/// <summary>
		/// Gets the product ID of a device
		/// </summary>
		/// <param name="device">Device to get product ID for</param>
		/// <returns>The product ID. INVALID_PRODUCT_ID if device unknown</returns>
		public static int getDeviceProductID(ZalreviaDevice device)
		{
			// An unknown device gets INVALID_PRODUCT_ID (0xFFFF) rather than an exception.
			int productID = INVALID_PRODUCT_ID;

			switch (device)
			{
				case ZalreviaDevice.DensiCHEK:
					productID = DENSICHEK_PRODUCT_ID;
					break;
			}

			return productID;
		}

		/// <summary>
		/// Gets the bootloader product ID of a device
		/// </summary>
		/// <param name="device">Device to get product ID for</param>
		/// <returns>The product ID. INVALID_PRODUCT_ID if device unknown</returns>
		public static int getBootloaderProductID(ZalreviaDevice device)
		{
			// For DensiCHEK this is 0x00, so a product ID of 0 counts as its bootloader.
			int productID = INVALID_PRODUCT_ID;

			switch (device)
			{
				case ZalreviaDevice.DensiCHEK:
					productID = DENSICHEK_BOOTLOADER_PRODUCT_ID;
					break;
			}

			return productID;
		}

		/// <summary>
		/// Gets the mass storage product ID of a device
		/// </summary>
		/// <param name="device">Device to get product ID for</param>
		/// <returns>The product ID. INVALID_PRODUCT_ID if device unknown</returns>
		public static int getMassStorageProductID(ZalreviaDevice device)
		{
			int productID = INVALID_PRODUCT_ID;

			switch (device)
			{
				case ZalreviaDevice.DensiCHEK:
					productID = DENSICHEK_MASS_STORAGE_PRODUCT_ID;
					break;
			}

			return productID;
		}

		/// <summary>
		/// Gets the bootloader device name of a device
		/// </summary>
		/// <param name="device">Device to get name for</param>
		/// <returns>The name</returns>
		public static string getBootloaderName(ZalreviaDevice device)
		{
			// An unknown device yields an empty name here, whereas getDeviceText returns
			// "Unknown/Invalid".
			string name = string.Empty;

			switch (device)
			{
				case ZalreviaDevice.DensiCHEK:
					name = "FENLATIX DensiCHEK Bootloader";
					break;
			}

			return name;
		}

		/// <summary>
		/// Gets the text of a device in proper case
		/// </summary>
		/// <param name="device">The device</param>
		/// <returns>The text of the device</returns>
		public static string getDeviceText(ZalreviaDevice device)
		{
			string text = string.Empty;

			switch (device)
			{
				case ZalreviaDevice.DensiCHEK:
					text = "FENLATIX DensiCHEK";
					break;
				// Every value other than DensiCHEK, including Unknown, gets this text.
				default:
					text = "Unknown/Invalid";
					break;
			}

			return text;
		}
	}
}
