/*
 * Writes the progress messages of an update run to the console and to a time-stamped text file
 * under a logs folder. Callers reach the one shared instance through Instance, and its first
 * access fixes the log file path. They then pass an UpdateProgressState, with optional text or a
 * number, to LogProgress. LogProgress dispatches on the state to a protected virtual handler that
 * formats the message. Most handlers append the message to the file through WriteToFile and print
 * it as a console line, while one prints only and three do nothing.
 */
using System;
using System.IO;

namespace BelsaLio.Updater
{

    /// <summary>
    /// A class to handle Update Progress Logging.
    /// </summary>
    internal class UpdateProgressLogger
    {
        #region ---- Private Variables (Fields) ----

        /// <summary>
        /// Path of this process's log file, set once by OpenLogFile in the constructor; WriteToFile
        /// reads it for every message.
        /// </summary>
        private FileInfo logFile_;
        /// <summary>
        /// The shared instance, created on the first read of Instance and kept for the rest of the
        /// process.
        /// </summary>
        private static UpdateProgressLogger instance_;

        #endregion //---- Private Variables (Fields) ----

        #region ---- Public Functions ----

        /// <summary>
        /// Log the progress of the update.
        /// </summary>
        public void LogProgress(UpdateProgressState state, string supportingText, int supportingNumber)
        {
            // Each state maps to one handler; states that take text ignore supportingNumber, and
            // states that take a number ignore supportingText.
            switch (state)
            {
                case UpdateProgressState.ListVersion:
                    LogListVersion(supportingText);
                    break;

                case UpdateProgressState.StartUpdate:
                    LogStartUpdate(supportingText);
                    break;

                case UpdateProgressState.FinishUpdate:
                    LogFinishUpdate(supportingText);
                    break;

                case UpdateProgressState.StartCheckUpdateFile:
                    LogStartCheckUpdateFile();
                    break;

                case UpdateProgressState.FinishCheckUpdateFile:
                    LogFinishCheckUpdateFile();
                    break;

                case UpdateProgressState.StartCheckAttachedDevices:
                    LogStartCheckAttachedDevices();
                    break;

                case UpdateProgressState.FinishCheckAttachedDevices:
                    LogFinishCheckAttachedDevices();
                    break;

                case UpdateProgressState.StartUpdateAttachedDevices:
                    LogStartUpdateAttachedDevices();
                    break;

                case UpdateProgressState.FinishUpdateAttachedDevices:
                    LogFinishUpdateAttachedDevices();
                    break;

                case UpdateProgressState.CheckUpdateFileExists:
                    LogCheckUpdateFileExists(supportingText);
                    break;

                case UpdateProgressState.CheckUpdateFileName:
                    LogCheckUpdateFileName(supportingText);
                    break;

                case UpdateProgressState.DetermineDeviceType:
                    LogDetermineDeviceType(supportingText);
                    break;

                case UpdateProgressState.DetermineSystemVersion:
                    LogDetermineSystemVersion(supportingText);
                    break;

                case UpdateProgressState.CheckValidZipFile:
                    LogCheckValidZipFile(supportingText);
                    break;

                case UpdateProgressState.CheckManifestFile:
                    LogCheckManifestFile(supportingText);
                    break;

                case UpdateProgressState.CheckManifestUpdateFilesExist:
                    LogCheckManifestUpdateFilesExist(supportingText);
                    break;

                case UpdateProgressState.DetermineDevices:
                    LogDetermineDevices(supportingText);
                    break;

                // Both number-only count states reach handlers that currently do nothing, so these
                // calls leave no output in the file or on the console.
                case UpdateProgressState.DetermineNumberOfDevices:
                    LogDetermineNumberOfDevices(supportingNumber);
                    break;

                case UpdateProgressState.DetermineNumberOfConfigurations:
                    LogDetermineNumberOfConfigurations(supportingNumber);
                    break;

                case UpdateProgressState.UpdateSpecificDevice:
                    LogUpdateSpecificDevice(supportingText);
                    break;

                case UpdateProgressState.SpecificDeviceBootloaderFWVersion:
                    LogSpecificDeviceBootloaderFWVersion(supportingText);
                    break;

                // Progress percentages go to the console only and are never written to the log
                // file.
                case UpdateProgressState.SpecificDevicePercent:
                    LogSpecificDevicePercent(supportingNumber);
                    break;

                case UpdateProgressState.GeneralDebug:
                    LogGenericDebug(supportingText);
                    break;

                // Undefined and any value not listed above share one handler, which logs a fixed
                // undefined-state line.
                case UpdateProgressState.Undefined:
                default:
                    LogUndefined();
                    break;
            }
        }

        /// <summary>
        /// Log the progress of the update.
        /// </summary>
        public void LogProgress(UpdateProgressState state, int supportingNumber)
        {
            // Defaults the missing text to an empty string, so text-formatting handlers print just
            // their fixed wording or indentation.
            LogProgress(state, string.Empty, supportingNumber);
        }

        /// <summary>
        /// Log the progress of the update.
        /// </summary>
        public void LogProgress(UpdateProgressState state, string supportingText)
        {
            // Defaults the number to 0; only the number-taking states read it.
            LogProgress(state, supportingText, 0);
        }

        /// <summary>
        /// Log the progress of the update.
        /// </summary>
        public void LogProgress(UpdateProgressState state)
        {
            // Passes empty text and, through the overload above, 0 as the number; suits states
            // whose handlers take no argument.
            LogProgress(state, string.Empty);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogListVersion(string versionText)
        {
            // The version text goes out unchanged, with no indentation or prefix. Each handler
            // writes to the file before the console, so if the file write throws, the message
            // never reaches the console.
            this.WriteToFile(versionText);
            Console.WriteLine(versionText);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogStartUpdate(string fileNameAndPath)
        {
            // Produces two lines, the second naming the update file; each line is written to the
            // file and then to the console.
            string message = "Starting FW update process.";
            string message2 = string.Format("Target update file = {0}", fileNameAndPath);

            this.WriteToFile(message);
            Console.WriteLine(message);
            this.WriteToFile(message2);
            Console.WriteLine(message2);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogFinishUpdate(string returnCode)
        {
            // The return code is taken as text and quoted as given; nothing here interprets its
            // value.
            string message = string.Format("ZalveVex Execution Complete. Return code '{0}'", returnCode);
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogStartCheckUpdateFile()
        {
            // Started and Finished messages are the unindented headers, and the detail handlers
            // below indent by four spaces so they sit beneath them.
            string message = "Started: Check update file...";
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogFinishCheckUpdateFile()
        {
            string message = "Finished: Check update file.";
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogStartCheckAttachedDevices()
        {
            string message = "Started: Check attached devices...";
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogFinishCheckAttachedDevices()
        {
            string message = "Finished: Check attached devices.";
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogStartUpdateAttachedDevices()
        {
            string message = "Started: Update attached devices...";
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogFinishUpdateAttachedDevices()
        {
            string message = "Finished: Update attached devices.";
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogCheckUpdateFileExists(string fileExists)
        {
            // The caller supplies the whole result sentence; this handler only indents it.
            string message = string.Format("    {0}", fileExists);
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogCheckUpdateFileName(string fileName)
        {
            string message = string.Format("    {0}", fileName);
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogDetermineDeviceType(string deviceText)
        {
            // The device text is inserted mid-sentence, so a caller passing "X" produces "    The
            // device targeted for the update is the X.".
            string message = string.Format("    The device targeted for the update is the {0}.", deviceText);
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogDetermineSystemVersion(string systemVersionText)
        {
            // The "v" prefix is added here, so callers pass just the version number: "2.1" prints
            // as "v2.1".
            string message = string.Format("    The system version of the update is v{0}.", systemVersionText);
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogCheckValidZipFile(string validZipText)
        {
            string message = string.Format("    {0}", validZipText);
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogCheckManifestFile(string validManifestText)
        {
            string message = string.Format("    {0}", validManifestText);
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogCheckManifestUpdateFilesExist(string fileExists)
        {
            string message = string.Format("    {0}", fileExists);
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogDetermineDevices(string deviceText)
        {
            string message = string.Format("    {0}", deviceText);
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogDetermineNumberOfDevices(int numberOfDevices)
        {
            //Do nothing at this point - but let's leave this as a signature.
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogDetermineNumberOfConfigurations(int numberOfConfigurations)
        {
            //Do nothing at this point - but let's leave this as a signature.
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogUpdateSpecificDevice(string deviceText)
        {
            // Uses the same indented form as the check handlers, with the caller's text naming the
            // device being updated.
            string message = string.Format("    {0}", deviceText);
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogSpecificDeviceBootloaderFWVersion(string versionText)
        {
            // The version text follows a fixed label, indented like the other per-device details.
            string message = string.Format("    Bootloader FW Version: {0}", versionText);
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogSpecificDevicePercent(int percentComplete)
        {
            // The leading carriage return with Console.Write, which adds no newline, moves the
            // cursor back to the start of the line, so each new percentage redraws the same
            // console line instead of adding one.
            string message = string.Format("\r    Update {0}% complete...", percentComplete);
            Console.Write(message);
        }

        /// <summary>
        /// GeneralDebug messages reach this empty handler and are dropped, so they produce no file
        /// or console output here.
        /// </summary>
        protected virtual void LogGenericDebug(string text)
        {
            //Do nothing at this point - but let's leave this as a signature.
        }

        /// <summary>
        /// Log the following state.
        /// </summary>
        protected virtual void LogUndefined()
        {
            string message = "State undefined.";
            this.WriteToFile(message);
            Console.WriteLine(message);
        }

        #endregion //---- Public Functions ----

        #region ---- Private Functions ----

        private void WriteToFile(string text)
        {
            // Opens the file, appends one line and closes it for each message, so every line
            // reaches disk as it is logged; the file is created on the first write if it does not
            // exist.
            using (StreamWriter sw = new StreamWriter(logFile_.FullName, true))  //Append is true.
            {
                sw.WriteLine(text);
            }
        }

        private void OpenLogFile()
        {
            // The path is relative to the current working directory rather than the executable's
            // folder, and it uses Windows backslash separators.
            DirectoryInfo directory = new DirectoryInfo(@".\logs\");
            if (!directory.Exists)
            {
                // The folder must exist before WriteToFile opens a file in it; an existing folder
                // is left as is.
                directory.Create();
            }

            DateTime dt = DateTime.Now;
            // Day 5 of month 3 at 14:07:09 yields "ZalveVexLog_05Mar", the four-digit year, then
            // "_140709.txt". The name only changes once per second, so processes started within
            // the same second append to one file.
            string fileName = string.Format(@".\logs\ZalveVexLog_{0:d2}{1}{2:d4}_{3:d2}{4:d2}{5:d2}.txt",
                dt.Day,
                translateMonthToText(dt.Month),
                dt.Year,
                dt.Hour,
                dt.Minute,
                dt.Second);

            // FileInfo only records the path; no file exists until the first WriteToFile call.
            logFile_ = new FileInfo(fileName);
        }

        private string translateMonthToText(int month)
        {
            // Months outside 1 to 12 match no case and yield an empty string; DateTime.Month never
            // supplies such a value.
            string text = string.Empty;
            switch (month)
            {
                case 1:
                    text = "Jan";
                    break;

                case 2:
                    text = "Feb";
                    break;

                case 3:
                    text = "Mar";
                    break;

                case 4:
                    text = "Apr";
                    break;

                case 5:
                    text = "May";
                    break;

                case 6:
                    text = "Jun";
                    break;

                case 7:
                    text = "Jul";
                    break;

                case 8:
                    text = "Aug";
                    break;

                case 9:
                    text = "Sep";
                    break;

                case 10:
                    text = "Oct";
                    break;

                case 11:
                    text = "Nov";
                    break;

                case 12:
                    text = "Dec";
                    break;
            }
            return text;
        }

        //Let's not use the constructor.
        private UpdateProgressLogger()
        {
            // The file name is fixed here once, so every message from this process goes to the
            // same file no matter how long the run lasts.
            OpenLogFile();
        }

        /// <summary>
        /// Turn this into a singleton class.
        /// </summary>
        public static UpdateProgressLogger Instance
        {
            get
            {
                // The first read constructs the logger, so the log file's timestamp is the time of
                // this first access, not of process start.
                if (instance_ == null)
                {
                    instance_ = new UpdateProgressLogger();
                }
                return instance_;
            }
        }

        #endregion //---- Private Functions ----
    } //class UpdateProgressLogger
} //namespace BelsaLio.Updater
