namespace BelsaLio
{
	using System;
	using BelsaLio.Updater;

	/// <summary>
	/// Main class for ZalreviaFirmwareLoader executable.
	/// </summary>
	class Program
	{
		/// <summary>
		/// The usage text.
		/// </summary>
		private static string usageText = "Usage: ZalreviaFirmwareLoader.exe <updatefilepath>\n" +
		"    <updatefilepath> The full path of the update file to be used.\n";

		/// <summary>
		/// Main entry point for the application
		/// Usage: ZalreviaFirmwareLoader.exe <updatefilepath>
		///     <updatefilepath> The full path of the update file to be used.
		/// </summary>
		/// <param name="args">The args.</param>
		static void Main(string[] args)
		{
			// Zero arguments and several arguments both print usage and exit with
			// InvalidNumberOfParameters.
			if (args.Length != 1)
			{
				// Output help message if no arguments have been passed to the application
				Console.WriteLine(usageText);
				// ExitApplication ends the process through Environment.Exit, with the numeric enum
				// value as exit code, so this return is never reached.
				ExitApplication(UpdateErrorCode.InvalidNumberOfParameters);
				return;
			}
			else if ((args.Length == 1) && (args[0] == "-?"))
			{
				// Output help message
				Console.WriteLine(usageText);
				// "-?" is the only switch recognised; any other single argument is treated as the
				// update file path.
				ExitApplication(UpdateErrorCode.Success);
				return;
			}

			// Initialize the Main Controller.
			MainController.Instance.initialize();

			// Perform the update...
			UpdateErrorCode err = MainController.Instance.performUpdate(args[0]);

			// Shutdown the Main Controller.
			MainController.Instance.shutdown();

			// Exit the application.
			ExitApplication(err);
		}

		/// <summary>
		/// Exits the application.
		/// </summary>
		/// <param name="errorCode">The error code.</param>
		private static void ExitApplication(BelsaLio.Updater.UpdateErrorCode errorCode)
		{
			// Log the Finish Update with Error Text.
			UpdateProgressLogger.Instance.LogProgress(UpdateProgressState.FinishUpdate, errorCode.ToString());

			// Finish Up and Exit.
			System.Environment.Exit((int)errorCode);
		}
	}
}
