namespace BelsaLio
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Reflection;
	using BelsaLio.Communication;
	using BelsaLio.Communication.USBData;
	using BelsaLio.Updater;
	using BelsaLio.Utilities;

	/// <summary>
	/// Main communication controller
	/// </summary>
	public class MainController
	{
		/// <summary>
		/// File log manager
		/// </summary>
		private LogManager logMgr_;

		//Firmware Update Variables
		private UpdateManager updateMgr_;

		/// <summary>
		/// USB connection manager
		/// </summary>
		private USBConnectionManager usbConnMgr_;

		/// <summary>
		/// USB data message manager
		/// </summary>
		private USBDataManager usbDataMgr_;

		/// <summary>
		/// True when one or more services want to know the
		/// FW Version of the connected device
		/// </summary>
		private bool isFWVersionRequested_;

		/// <summary>
		/// The controller instance
		/// </summary>
		private static MainController instance_;

		/// <summary>
		/// Initializes the controller.
		/// </summary>
		public void initialize()
		{
			// Initialize and start log manager:
			logMgr_ = new LogManager();
			// The log folder is relative to the current working directory, not to the executable's
			// location.
			logMgr_.initialize("./logs/");

			// Inject log manager to debug log:
			DebugLog.Instance.InstallLogManager(logMgr_);

			// Initialize update mgr
			updateMgr_ = new UpdateManager();

			// Initialize and start USB connection manager:
			usbConnMgr_ = new USBConnectionManager();
			// Handlers are attached before initializeAndStart so that events raised while starting
			// reach this controller.
			usbConnMgr_.OnConnectionEstablished += usbConnectionEstablished;
			usbConnMgr_.OnConnectionTerminated += usbConnectionTerminated;
			usbConnMgr_.OnAvailableConnectionsChanged += usbConnectionListChanged;

			// Mark as no device:
			usbConnMgr_.LastDeviceProductID = -1;
			// -1 matches none of the product ID constants in ZalreviaDeviceUtilities, so no known
			// device is selected at start.
			usbConnMgr_.LastDeviceSerialNumber = string.Empty;
			usbConnMgr_.initializeAndStart();

			// Initialize and start USB data manager:
			usbDataMgr_ = new USBDataManager();
			// Subscribed before starting for the same reason as the connection events.
			usbDataMgr_.OnBelsaLioMessagesReceived += OnBelsaLioMessagesReceived;
			usbDataMgr_.initializeAndStart();
		}

		/// <summary>
		/// Shuts down the controller.
		/// </summary>
		public void shutdown()
		{
			// Terminate components:
			usbConnMgr_.terminate();
			usbDataMgr_.terminate();
		}

		/// <summary>
		/// Connects to device.
		/// </summary>
		/// <param name="productID">The USB product ID.</param>
		/// <param name="serialNumber">The serial number.</param>
		public void connectToDevice(int productID, string serialNumber)
		{
			// Set desired product ID and serial number and the USB mgr takes it from there...
			usbConnMgr_.LastDeviceProductID = productID;
			usbConnMgr_.LastDeviceSerialNumber = serialNumber;
		}

		/// <summary>
		/// Disconnects the active device.
		/// </summary>
		public void disconnectActiveDevice()
		{
			// Set desired product ID to 0 and serial number to empty string and the USB mgr takes it from there...
			usbConnMgr_.LastDeviceProductID = 0;
			usbConnMgr_.LastDeviceSerialNumber = string.Empty;
		}

		/// <summary>
		/// Performs the update.
		/// </summary>
		/// <param name="fileNameAndPath">The file name and path.</param>
		public UpdateErrorCode performUpdate(string fileNameAndPath)
		{
			// Log the Update Start.
			Assembly localAssembly = Assembly.GetExecutingAssembly();
			AssemblyName localAssemblyName = localAssembly.GetName();
			string startUpdateText = string.Format(
				"Starting {0}, version {1}...",
				localAssemblyName.Name,
				localAssemblyName.Version.ToString());

			// The tool's name and version are logged ahead of the file path, so each progress log
			// begins with the build that produced it.
			UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.ListVersion, startUpdateText);
			UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.StartUpdate, fileNameAndPath);

			// Validate the Update File.
			UpdateErrorCode ret = updateMgr_.CheckUpdateFile(fileNameAndPath);

			// CleanupUpdateFile runs only when the file passed validation; a failed file check
			// returns its code without cleanup.
			if (UpdateErrorCode.Success == ret)
			{
				// Determine if an attached device needs to be updated.
				// We are primarily concerned that the platform being updated is the right one
				// and it doesn't make sense to allow an update if there is none attached.
				ret = updateMgr_.CheckAttachedDevices();

				// A failed device check skips the update but still reaches the cleanup below, and
				// its code is the one returned.
				if (UpdateErrorCode.Success == ret)
				{
					// We'll plow thru all the update handlers until one says OK, or we exhaust them all.
					ret = updateMgr_.UpdateAttachedDevices();
				}

				// Cleanup Update File.
				updateMgr_.CleanupUpdateFile();
			}

			// Return the last error.
			return ret;
		}

		/// <summary>
		/// Requests the device fw version.
		/// </summary>
		public void requestDeviceFWVersion()
		{
			// Check we are connected
			if (usbDataMgr_ != null && usbDataMgr_.DataDevice != null)
			{
				// Request device's FW version
				USBBelsaLioMessage message = new USBBelsaLioMessage();
				message.MessageType = BelsaLioMessageType.FWVerRequest;
				// The flag is set before sending so that a response handled after the send is
				// forwarded to the update manager.
				isFWVersionRequested_ = true;
				USBServiceMfgMessage request = new USBServiceMfgMessage();
				request.loadMessageDataFromBelsaLioMessage(message);
				usbDataMgr_.BuildAndSendReport(request);
			}
		}

		/// <summary>
		/// Resets to bootloader.
		/// </summary>
		/// <param name="isResetForMassStorage">True if want to use bootloader for mass storage access (files saved/loaded), false otherwise.</param>
		public void resetDevice(bool isResetForMassStorage)
		{
			// Check we are connected
			if (usbDataMgr_ != null && usbDataMgr_.DataDevice != null)
			{
				// Send Reset Request
				USBBelsaLioMessage message = new USBBelsaLioMessage();
				message.MessageType = (isResetForMassStorage == true) ? BelsaLioMessageType.MassStorageReset : BelsaLioMessageType.BootLoaderReset;
				USBServiceMfgMessage request = new USBServiceMfgMessage();
				request.loadMessageDataFromBelsaLioMessage(message);
				usbDataMgr_.BuildAndSendReport(request);
			}
		}

		/// <summary>
		/// Event handler for a USB connection being established
		/// </summary>
		/// <param name="sender">OnConnectionEstablished event handler's sender argument.</param>
		private void usbConnectionEstablished(object sender)
		{
			// Set Hid Connected Device for Update Manager
			usbDataMgr_.DataDevice = usbConnMgr_.ConnectedDevice; // So can send USB report
			// The data manager and the update manager are given the same device here, and the
			// terminated handler clears both.
			updateMgr_.ConnectedDeviceChanged(usbConnMgr_.ConnectedDevice);
		}

		/// <summary>
		/// Handles the USB connection being dropped (event handler)
		/// </summary>
		/// <param name="sender">OnConnectionTerminated event handler's sender argument.</param>
		private void usbConnectionTerminated(object sender)
		{
			// Clear Hid Connected Device
			usbDataMgr_.DataDevice = null; // So don't send USB report
			// Cleared together with DataDevice so neither manager keeps a device that has gone.
			updateMgr_.ConnectedDeviceChanged(null);
		}

		/// <summary>
		/// Handles the USB connection list changing (event handler)
		/// </summary>
		/// <param name="sender">OnAvailableConnectionsChanged event handler's sender argument.</param>
		private void usbConnectionListChanged(object sender)
		{
			// Update Update Manager's known available device list
			updateMgr_.usbConnectionListChanged(usbConnMgr_.AvailableDevices);
		}

		/// <summary>
		/// Handles BelsaLio messages received (event handler).
		/// </summary>
		/// <param name="sender">OnBelsaLioMessagesReceived event handler's sender argument.</param>
		/// <param name="messageList">List of messages received.</param>
		private void OnBelsaLioMessagesReceived(object sender, List<USBBelsaLioMessage> messageList)
		{
			// messageList must not be null, because foreach over null throws.
			foreach (USBBelsaLioMessage message in messageList)
			{
				// Log message received
				switch (message.MessageType)
				{
					case BelsaLioMessageType.DeviceName:
						string deviceName = message.getDeviceName();
						// An empty name is replaced so the log line never ends blank; any other
						// value is logged as given.
						if (deviceName == string.Empty)
						{
							deviceName = "Name Not Available";
						}

						DebugLog.Instance.LogApplication("BelsaLio Device Name: " + deviceName);
						break;

					case BelsaLioMessageType.Prompt:
						string promptStr = message.getPrompt();
						DebugLog.Instance.LogApplication("BelsaLio DML Prompt: " + promptStr);
						break;

					case BelsaLioMessageType.FWVerResponse:
						Version fwVer = message.getFWVersion();
						DebugLog.Instance.LogApplication("BelsaLio FW Version: " + fwVer.ToString());
						// Only the first response after requestDeviceFWVersion reaches the update
						// manager; later or unrequested ones are only logged.
						if (isFWVersionRequested_)
						{
							// Only send once, until next request...
							updateMgr_.SetConnectedDeviceFWVersion(fwVer);
							isFWVersionRequested_ = false;
						}
						break;
				}
			}
		}

		/// <summary>
		/// Gets the instance.
		/// </summary>
		/// <value>The instance.</value>
		public static MainController Instance
		{
			get
			{
				// Created on first access. The constructor sets nothing, so initialize() must run
				// before any method that uses the managers.
				if (instance_ == null)
				{
					instance_ = new MainController();
				}

				return instance_;
			}
		}

		/// <summary>
		/// Prevents a default instance of the <see cref="MainController"/> class from being created.
		/// </summary>
		private MainController()
		{
		}
	}
}
