/*
 * Carries Service&Mfg messages between the application and the HID device over one open stream.
 * BuildAndSendReport wraps a message in a DebugToDevice report and queues it for the send thread;
 * the receive thread keeps only DebugFromDevice reports whose declared length fits and queues
 * their parsed messages; the routing thread splits each drained batch by kind and raises one event
 * per kind. initializeAndStart must run before BuildAndSendReport, since it creates the queues and
 * mutexes, and nothing moves until DataDevice is set to a device that opens. Both events run on
 * the routing thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelsaLio.HIDDriver;
using BelsaLio.Utilities;
using BelsaLio.Communication.USBData;


namespace BelsaLio.Communication
{
    /// <summary>
    /// Runs three threads. The send thread drains the outgoing report queue, the receive thread
    /// reads raw reports and parses them into Service&amp;Mfg messages, and the routing thread
    /// drains those and raises Terminal and BelsaLio events in batches.
    /// </summary>
    public class USBDataManager
    {
        /// <summary>
        /// Header size of a raw report; shorter reads are dropped.
        /// </summary>
        private ushort MIN_RAW_REPORT_DATA_LENGTH = 4; // 1 report type, 1 filler, 2 data length
        /// <summary>
        /// Only reports of this type are accepted on receive, and every outgoing report is stamped
        /// with the send type.
        /// </summary>
        private USBData.UsbReportType VALID_RECEIVE_REPORT_TYPE = USBData.UsbReportType.DebugFromDevice;
        private USBData.UsbReportType VALID_SEND_REPORT_TYPE = USBData.UsbReportType.DebugToDevice;
        
        private bool shouldStop_;
        Thread sendWorkerThread_;
        Thread receiveWorkerThread_;
        Thread routingWorkerThread_;

        private Queue<USBData.USBServiceMfgMessage> receivedMessageQueue_;
        private Mutex receivedMessageMutex_;

        private Queue<USBData.USBDataReport> sendReportQueue_;
        private Mutex sendReportMutex_;

        private HidDevice dataDevice_;
        private HidStream readStream_;

        /// <summary>
        /// Set by the DataDevice setter and polled by all three loops, which sleep in 250 ms steps
        /// while it is false.
        /// </summary>
        private bool isDataDeviceConnected_;

        // stats
        int receivedMessageCount_;
        /// <summary>
        /// Routing counters: every drained message, plus BelsaLio and Terminal messages actually
        /// handed to a subscribed handler.
        /// </summary>
        int routedMessageCount_;
        int routedTerminalMessages_;
        int routedBelsaLioMessages_;

        public HidDevice DataDevice
        {
            get { return dataDevice_; }
            // Opening and closing the stream are both done here. Setting null closes the stream
            // and stops the worker loops at their next check.
            set { closeStream(); dataDevice_ = value; 
                if (null == dataDevice_)
                {
                    isDataDeviceConnected_ = false;
                }
                else
                {
                    // Reads and writes go through this one stream. A device that cannot be opened
                    // leaves the worker loops waiting.
                    isDataDeviceConnected_ = dataDevice_.TryOpen(out readStream_);
                    if (isDataDeviceConnected_)
                    {
                        // Keeps each read short, so with no incoming data the receive loop soon
                        // gets back to checking shouldStop_ and the connection flag.
                        readStream_.ReadTimeout = 5;
                    }
                } 
            }
        }

        // Events
        public event TerminalEventHandler OnTerminalMessagesReceived; // notification of Terminal messages
        public event BelsaLioEventHandler OnBelsaLioMessagesReceived; // notification of BelsaLio messages

        public USBDataManager()
        {
            dataDevice_ = null;
            isDataDeviceConnected_ = false;
        }

        /// <summary>
        /// Queues and mutexes are created before any thread starts, because each loop uses them
        /// from its first pass.
        /// </summary>
        public void initializeAndStart()
        {
            sendReportQueue_ = new Queue<USBDataReport>();
            sendReportMutex_ = new Mutex();

            receivedMessageQueue_ = new Queue<USBServiceMfgMessage>();
            receivedMessageMutex_ = new Mutex();

            shouldStop_ = false;

            sendWorkerThread_ = new Thread(this.sendRunLoop);
            sendWorkerThread_.Start();

            receiveWorkerThread_ = new Thread(this.receiveRunLoop);
            receiveWorkerThread_.Start();

            routingWorkerThread_ = new Thread(this.routingRunLoop);
            routingWorkerThread_.Start();
        }

        /// <summary>
        /// Sets the stop flag and closes the stream; each loop exits at its next check of the flag,
        /// leaving queued reports and unrouted messages behind.
        /// </summary>
        public void terminate()
        {
            this.shouldStop_ = true;
            closeStream();
        }

        private void closeStream()
        {
            if (null != readStream_)
            {
                readStream_.Close();
            }
        }

        // build report
        public void BuildAndSendReport(USBServiceMfgMessage messageToSend)
        {
            // A null message is ignored.
            if (null != messageToSend)
            {
                USBDataReport report = new USBDataReport();
                report.loadReportDataFromServiceMfgMessage(messageToSend);
                // Set after loading, because loadReportDataFromServiceMfgMessage fills only the
                // data and length.
                report.ReportType = VALID_SEND_REPORT_TYPE;
                addToSendQueue(report);
            }
        }
        
        // received message queue (incoming Service&Mfg messages)
        private void addToReceivedQueue(USBServiceMfgMessage message)
        {
            receivedMessageMutex_.WaitOne();
            receivedMessageQueue_.Enqueue(message);
            receivedMessageMutex_.ReleaseMutex();
        }

        /// <summary>
        /// Takes the whole queue in one hold of the mutex, so the routing thread handles everything
        /// received since its last pass as one batch; returns an empty list when nothing waits.
        /// </summary>
        private List<USBServiceMfgMessage> removeFromReceivedQueue()
        {
            List<USBServiceMfgMessage> messageList = new List<USBServiceMfgMessage>();

            receivedMessageMutex_.WaitOne();
            while (receivedMessageQueue_.Count() > 0)
            {
                messageList.Add(receivedMessageQueue_.Dequeue());
            }
            receivedMessageMutex_.ReleaseMutex();

            return messageList;
        }

        // send report queue (outgoing USB reports)
        private void addToSendQueue(USBDataReport report)
        {
            sendReportMutex_.WaitOne();
            sendReportQueue_.Enqueue(report);
            sendReportMutex_.ReleaseMutex();
        }

        private List<USBDataReport> removeFromSendQueue()
        {
            List<USBDataReport> reportList = new List<USBDataReport>();

            sendReportMutex_.WaitOne();
            while (sendReportQueue_.Count() > 0)
            {
                reportList.Add(sendReportQueue_.Dequeue());
            }
            sendReportMutex_.ReleaseMutex();

            return reportList;
        }
        
        // runLoops
        private void sendRunLoop()
        {
            // Reports queued while disconnected stay queued, because draining happens only after
            // the connection wait; they all go out once a device opens.
            while (!shouldStop_)
            {
                while (!shouldStop_ && !isDataDeviceConnected_)
                {
                    // Not connected, wait for connect
                    Thread.Sleep(250);
                }

                List<USBDataReport> reportList = removeFromSendQueue();

                foreach(USBDataReport report in reportList)
                {
                    sendReportToUsb(report);
                }

                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Has no sleep of its own; the stream's read timeout paces the loop when no data arrives.
        /// </summary>
        private void receiveRunLoop()
        {
            // init stats
            receivedMessageCount_ = 0;

            while (!shouldStop_)
            {
                while (!shouldStop_ && !isDataDeviceConnected_)
                {
                    // Not connected, wait for connect
                    Thread.Sleep(250);
                }

                // Null when the read timed out or the report was short, of another type or longer
                // than its data, and the loop simply reads again.
                USBDataReport report = receiveReportFromUsb();

                if (report != null)
                {
                    USBServiceMfgMessage message = new USBServiceMfgMessage();
                    // The report data has its four-byte header stripped, so byte 0 is the
                    // Service&Mfg type and byte 1 the direction.
                    message.loadMessageFromDataReportBytes(report.ReportDataAsByteArray);

                    if (message.IsValidMessage)
                    {
                        addToReceivedQueue(message);
                        // Counts only messages that parsed and were queued.
                        receivedMessageCount_++;
                    }
                    else
                    {
                        DebugLog.Instance.LogException("Invalid Service&Mfg Message Received");
                    }
                }
            }
        }

        private void routingRunLoop()
        {
            // init stats
            routedMessageCount_ = 0;
            routedTerminalMessages_ = 0;
            routedBelsaLioMessages_ = 0;

            while (!shouldStop_)
            {
                while (!shouldStop_ && !isDataDeviceConnected_)
                {
                    // Not connected, wait for connect
                    Thread.Sleep(250);
                }

                List<USBServiceMfgMessage> messageList = removeFromReceivedQueue();

                // Runs even for an empty batch, which raises no events.
                routeReceivedMessages(messageList);

                // Counts every drained message, including ones later dropped as invalid,
                // StressTest or unknown.
                routedMessageCount_ += messageList.Count;

                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Parses each message by its Service&amp;Mfg type into the BelsaLio or Terminal list,
        /// drops StressTest messages and logs unknown types. Each event is raised once per batch
        /// with its whole list, BelsaLio first, and not at all for a kind with no messages; the
        /// per-kind counters grow only when a handler is subscribed.
        /// </summary>
        private void routeReceivedMessages(List<USBServiceMfgMessage> messageList)
        {
            List<USBBelsaLioMessage> belsaLioList = new List<USBBelsaLioMessage>();
            List<USBTerminalMessage> tList = new List<USBTerminalMessage>();

            foreach (USBServiceMfgMessage receivedReport in messageList)
            {
                switch (receivedReport.MessageType)
                {
                    case UsbServiceMfgMessageType.BelsaLio:

                        USBBelsaLioMessage belsaLioMessage = new USBBelsaLioMessage();
                        belsaLioMessage.loadMessageFromBytes(receivedReport.MessageData);
                        if (belsaLioMessage.IsValidMessage)
                        {
                            belsaLioList.Add(belsaLioMessage);
                        }
                        else
                        {
                            DebugLog.Instance.LogException("Invalid BelsaLio Message.");
                        }
                        break;

                    case UsbServiceMfgMessageType.StressTest:
                        break;

                    case UsbServiceMfgMessageType.Terminal:

                        USBTerminalMessage tMessage = new USBTerminalMessage();
                        tMessage.loadMessageFromBytes(receivedReport.MessageData);
                        if (tMessage.IsValidMessage)
                        {
                            tList.Add(tMessage);
                        }
                        else
                        {
                            DebugLog.Instance.LogException("Invalid Terminal Message.");
                        }
                        break;

                    default:
                        DebugLog.Instance.LogException("Invalid Service&Mfg Message to Route.");
                        break;
                }
            }

            if (belsaLioList.Count() > 0)
            {
                if (null != this.OnBelsaLioMessagesReceived)
                {
                    this.OnBelsaLioMessagesReceived(this,  belsaLioList);
                    routedBelsaLioMessages_ += belsaLioList.Count();
                }
            }

            if (tList.Count() > 0)
            {
                if (null != this.OnTerminalMessagesReceived)
                {
                    this.OnTerminalMessagesReceived(this, tList);
                    routedTerminalMessages_ += tList.Count();
                }
            }
        }

        /// <summary>
        /// Checks in order: at least four bytes, DebugFromDevice (4) in byte 0, and a declared
        /// length that fits after the header. Raw bytes 0x04, 0x00, 0x00, 0x03 followed by a, b, c
        /// and more give a report with data a, b, c; bytes past the declared length are ignored.
        /// Earlier failures return null silently, and only a too-large length is logged.
        /// </summary>
        private USBDataReport receiveReportFromUsb()
        {
            byte[] rawData = null;
            USBDataReport report = null;

            try
            {
                rawData = readStream_.Read();
            }
            catch (Exception)
            {
                // dump these exceptions - they are triggered by read timeout
            }

            if (rawData != null && rawData.Length >= MIN_RAW_REPORT_DATA_LENGTH)
            {
                UsbReportType inReportType = (UsbReportType)rawData[0];

                if (VALID_RECEIVE_REPORT_TYPE == inReportType)
                {
                    // Byte 2 is the high byte and byte 3 the low byte, so 0x01 then 0x2C give 300.
                    ushort reportLength = (ushort)((rawData[3]) + (rawData[2] << 8));
                    if (reportLength <= rawData.Length - MIN_RAW_REPORT_DATA_LENGTH)
                    {
                        report = new USBDataReport();
                        report.ReportType = inReportType;
                        report.ReportLength = reportLength;
                        for (int byteIndex = 0; byteIndex < report.ReportLength; byteIndex++)
                        {
                            report.ReportData.Add(rawData[byteIndex + MIN_RAW_REPORT_DATA_LENGTH]);
                        }
                    }
                    else
                    {
                        DebugLog.Instance.LogException("Report length exceeds received data length.");
                    }
                }
            }

            return report;
        }

        /// <summary>
        /// Writes header and data in one call on the same stream used for reading; a failed write
        /// is swallowed, so that report is lost with no retry or log entry.
        /// </summary>
        private void sendReportToUsb(USBDataReport report)
        {
            try
            {
                readStream_.Write(report.ReportAsByteArray);
            }
            catch (Exception)
            {
                // dump these exceptions - they can be triggered by write timeout
            }
        }
    }
}
