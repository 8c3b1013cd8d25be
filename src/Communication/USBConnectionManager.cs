/*
 * Watches the USB bus on a worker thread and keeps a connection to one remembered HID device,
 * identified by the product ID and serial number a caller stores in LastDeviceProductID and
 * LastDeviceSerialNumber. Each pass re-enumerates devices with the vendor ID constant, rebuilds
 * the available list and raises OnAvailableConnectionsChanged when entries were added or dropped.
 * The worker moves from Connecting to Idle when the remembered device shows up, and through
 * Disconnected back to Connecting when it disappears or the remembered identity is changed.
 * initializeAndStart must run before AvailableDevices is read, since it creates the list, and
 * every event is raised on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelsaLio.HIDDriver;
using BelsaLio.Utilities;

namespace BelsaLio.Communication
{
    public class USBConnectionManager
    {
        /// <summary>
        /// Initializing lasts one pass; after that the cycle is Connecting, Idle, Disconnected,
        /// Connecting.
        /// </summary>
        private enum ConnMgrState { Initializing, Connecting, Idle, Disconnected };

        private Thread workerThread_;
        private ConnMgrState workerThreadState_;
        /// <summary>
        /// First is the device; Second marks whether it was seen during the current refresh, and
        /// entries left unmarked are removed at the end of refreshAvailableDevices.
        /// </summary>
        private List<Pair<HidDevice, bool>> availableDeviceList_;
        private HidDevice connectedDevice_;
        
        /// <summary>
        /// Volatile because callers write these while the worker thread reads them on every pass.
        /// </summary>
        private volatile int lastDeviceProductID_;
        private volatile string lastDeviceSerialNumber_;
        private volatile bool shouldStop_;
        
        public int LastDeviceProductID { get { return lastDeviceProductID_; } set { lastDeviceProductID_ = value; } }
        public string LastDeviceSerialNumber { get { return lastDeviceSerialNumber_; } set { lastDeviceSerialNumber_ = value; } }
        public HidDevice ConnectedDevice { get { return connectedDevice_;  } }
        /// <summary>
        /// A copy of the list, taken under its lock, so a refresh on the worker thread does not
        /// change it while a caller iterates.
        /// </summary>
        public IEnumerable<HidDevice> AvailableDevices { get { lock (availableDeviceList_) { return availableDeviceList_.Select(dev => dev.First).ToList(); } } }
        
        // Events
        public event EmptyEventHandler OnConnectionEstablished;
        public event EmptyEventHandler OnConnectionTerminated;
        public event EmptyEventHandler OnAvailableConnectionsChanged;

        public USBConnectionManager()
        {
            // -1 and an empty serial mean no device is remembered, so handleConnectingState skips
            // the lookup and keeps polling without connecting.
            lastDeviceProductID_ = -1;
            lastDeviceSerialNumber_ = string.Empty;
        }

        public void initializeAndStart()
        {
            availableDeviceList_ = new List<Pair<HidDevice, bool>>();
            connectedDevice_ = null;
            workerThread_ = new Thread(this.runLoop);
            shouldStop_ = false;
            workerThreadState_ = ConnMgrState.Initializing;
            workerThread_.Start();
        }

        /// <summary>
        /// Only raises the flag; the worker leaves runLoop after its current state step, which can
        /// include a one-second sleep, and no event is raised on the way out.
        /// </summary>
        public void terminate()
        {
            shouldStop_ = true;
        }

        private void runLoop()
        {
            DebugLog.Instance.LogApplication("USB Connection Manager Thread Started.");

            while (!shouldStop_)
            {
                switch (workerThreadState_)
                {
                    case ConnMgrState.Initializing:
                        DebugLog.Instance.LogApplication("USB Conn Mgr -> In Initializing State...Advancing to Connecting State");
                        workerThreadState_ = ConnMgrState.Connecting;
                        DebugLog.Instance.LogApplication("USB Conn Mgr -> In Connecting State...");
                        break;
                    case ConnMgrState.Connecting:
                        handleConnectingState();
                        break;
                    case ConnMgrState.Idle:
                        handleIdleState();
                        break;
                    case ConnMgrState.Disconnected:
                        handleDisconnectedState();
                        break;
                    default:
                        DebugLog.Instance.LogException("USB Conn Mgr -> Error: Worker Thread in Unknown State");
                        break;
                }
            }

            DebugLog.Instance.LogApplication("USB Connection Manager Thread Stopped.");
        }

        /// <summary>
        /// Refreshes the list, then connects only if an available entry matches both remembered
        /// values. On a match the device is stored before OnConnectionEstablished fires, so
        /// handlers can read ConnectedDevice, and the state moves to Idle; otherwise the method
        /// sleeps one second and the next pass tries again.
        /// </summary>
        private void handleConnectingState()
        {
            refreshAvailableDevices();

            if (availableDeviceList_.Count > 0)
            {
                // look for previously connected device
                if (-1 != lastDeviceProductID_ && string.Empty != lastDeviceSerialNumber_)
                {
                    // The first entry with the same product ID and an equal serial wins, so if two
                    // plugged-in devices share both, list order decides.
                    Pair<HidDevice, bool> device = availableDeviceList_.Where(dev => 
                        dev.First.ProductID == lastDeviceProductID_ && dev.First.SerialNumber.CompareTo(lastDeviceSerialNumber_) == 0)
                        .FirstOrDefault();

                    if (device != null)
                    {
                        connectedDevice_ = device.First;
                    }
                }

                // connectedDevice_ starts null and handleDisconnectedState clears it, so this
                // holds only when the lookup above matched.
                if (connectedDevice_ != null)
                {
                    if (null != OnConnectionEstablished)
                    {
                        OnConnectionEstablished(this); // causes receiver to set device to be used
                    }

                    workerThreadState_ = ConnMgrState.Idle;
                    DebugLog.Instance.LogApplication("USB Conn Mgr -> In Idle State...");
                }
            }

            // Skipped after a successful connect, so the first Idle check follows at once.
            if (ConnMgrState.Connecting == workerThreadState_)
            {
                // sleep for a bit before looking for devices again
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Disconnects when the connected device is missing from a fresh enumeration, or when
        /// LastDeviceProductID or LastDeviceSerialNumber no longer match it. The second case lets a
        /// caller switch devices just by storing new values: the next pass raises
        /// OnConnectionTerminated and Connecting then looks for the new identity.
        /// </summary>
        private void handleIdleState()
        {
            refreshAvailableDevices();

            // verify previously connected device is still there
            Pair<HidDevice, bool> device = availableDeviceList_.Where(dev =>
                dev.First.ProductID == connectedDevice_.ProductID && dev.First.SerialNumber == connectedDevice_.SerialNumber)
                    .FirstOrDefault();

            if ((device == null) ||
                (connectedDevice_.ProductID != lastDeviceProductID_) ||
                (connectedDevice_.SerialNumber.CompareTo(lastDeviceSerialNumber_) != 0))
            {
                workerThreadState_ = ConnMgrState.Disconnected;
                DebugLog.Instance.LogApplication("USB Conn Mgr -> In Disconnected State...");
            }
            else
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// The event runs while ConnectedDevice still holds the old device, so handlers can tell
        /// which one went away; the reference is cleared only afterwards.
        /// </summary>
        private void handleDisconnectedState()
        {
            if (null != OnConnectionTerminated)
            {
                OnConnectionTerminated(this); // causes receiver stop using current device
            }

            workerThreadState_ = ConnMgrState.Connecting;
            connectedDevice_ = null;
            DebugLog.Instance.LogApplication("USB Conn Mgr -> In Connecting State...");
        }

        /// <summary>
        /// Marks every entry unseen, then marks or adds each enumerated device, then drops entries
        /// still unseen. Matched entries keep their existing HidDevice object and the fresh one is
        /// discarded. For example, with entries A and B and an enumeration returning B and C, B is
        /// marked, C is added, A is removed, and one change event fires.
        /// </summary>
        private void refreshAvailableDevices()
        {
            // set all existing to false
            for (int dev = 0; dev < availableDeviceList_.Count; dev++)
            {
                availableDeviceList_[dev].Second = false;
            }

            // look for and build device list
            HidDeviceLoader hidDeviceLoader = new HidDeviceLoader();
            // Filters by vendor ID only; the nulls leave product ID and serial unrestricted.
            IEnumerable<HidDevice> deviceList = hidDeviceLoader.GetDevices(ZalreviaDeviceUtilities.EVDATIX_DEVICE_VENDOR_ID, null, null, null);

            bool hasChanged = false;

            // The match below requires an entry that is still unmarked, so duplicates pair up one
            // to one: two enumerated devices with the same product ID and serial each claim their
            // own existing entry, and a third identical one is added as new.
            foreach (HidDevice device in deviceList)
            { 
                // first, did we already have this in our list?
                Pair<HidDevice, bool> existingDevice = availableDeviceList_.Where(dev => 
                        dev.First.ProductID == device.ProductID && dev.First.SerialNumber == device.SerialNumber && !dev.Second).FirstOrDefault();
                
                // if yes, set found to true
                if (existingDevice != null)
                {
                    int index = availableDeviceList_.IndexOf(existingDevice);
                    availableDeviceList_[index].Second = true;
                }
                else // otherwise, add to list
                {
                    // Additions and removals take the same lock that AvailableDevices uses while
                    // copying the list.
                    lock (availableDeviceList_) { availableDeviceList_.Add(new Pair<HidDevice, bool>(device, true)); }
                    hasChanged = true;
                }
            }

            // count number of list entry's whose current list found flag is false (lost during refresh)
            int lostCount = availableDeviceList_.Count(d => d.Second == false);

            // An entry still false was not returned by this enumeration.
            if (lostCount > 0)
            {
                hasChanged = true;
                // remove all lost items from list
                lock (availableDeviceList_) { availableDeviceList_.RemoveAll(d => d.Second == false); }
            }
            
            // Fires at most once per refresh, however many entries came or went.
            if (hasChanged)
            {
                if (null != OnAvailableConnectionsChanged)
                {
                    OnAvailableConnectionsChanged(this); // causes receiver update their list
                }
            }
        }
    }
}
