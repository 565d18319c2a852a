/*
 * Watches Bluetooth LE advertisements and acts on those whose first manufacturer-data byte matches
 * one of two ManikinTypesSK values. Each new address gets a UDP port and is announced over UDP on
 * every matching advertisement. Each match also adds a display string to the view model, and a
 * repeating 15-second timer empties that list on the UI dispatcher so stale entries drop out. The
 * first sighting of an address records it in a locked list and starts a BLEDevice on a background
 * task; if that device's communication returns false, the task releases it, forgets the address
 * and restarts the watcher so the device can be found again.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.Advertisement;

namespace BLEProxyServer
{
    class BLEControlServer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Addresses that currently have a device task; guarded by m_BleAdressListLock because the
        /// advertisement handler adds to it and device tasks remove from it.
        /// </summary>
        private List<ulong> m_BleAddressList = new List<ulong>();
        private object m_BleAdressListLock = new object();

        /// <summary>
        /// Address to UDP port; entries are never removed, so a device that is found again keeps
        /// the port it was first given.
        /// </summary>
        private Dictionary<ulong, ushort> m_UDPBroadCastMap = new Dictionary<ulong, ushort>();
        /// <summary>
        /// Counts assigned ports; the third new address gets Utility.PORT_STARTING_SERIES + 2.
        /// </summary>
        private ushort m_PortNumberCount;

        // BLE Advertisement watcher
        private BluetoothLEAdvertisementWatcher m_BleAdvertisementWatcher;

        //UDP Socket object
        private BLEUdpClient m_UdpClient;

        private ViewModel m_ViewModel;
        public ViewModel ViewModel
        {
            get { return m_ViewModel; }
            set { m_ViewModel = value; }
        }

        private System.Timers.Timer m_AvailListClearTimer;

        public BLEControlServer()
        {
            Init();
        }

        ~BLEControlServer()
        {
        }

        private void StartAvailListClearTimer()
        {
            // Fires every 15000 ms because AutoReset is true, so the displayed list holds only
            // devices advertised in the last period.
            m_AvailListClearTimer = new System.Timers.Timer(15000);
            m_AvailListClearTimer.Elapsed += AvailListClearTimer_Elapsed;
            m_AvailListClearTimer.AutoReset = true;
            m_AvailListClearTimer.Start();
        }

        private void AvailListClearTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, so the ObservableCollection is cleared through
            // the dispatcher.
            App.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (m_ViewModel.AvailableManikinNames?.Count > 0)
                {
                    m_ViewModel.AvailableManikinNames.Clear();
                }
            }));
        }

        private void Init()
        {
            m_UdpClient = new BLEUdpClient();

            // The view model and its collection exist before the watcher starts, because the
            // Received handler writes to them.
            m_ViewModel = new ViewModel();
            m_ViewModel.AvailableManikinNames = new System.Collections.ObjectModel.ObservableCollection<string>();

            //BLE Advertisement watcher
            m_BleAdvertisementWatcher = new BluetoothLEAdvertisementWatcher();

            // Received event
            m_BleAdvertisementWatcher.Received += OnAdvertisementReceived;

            // Start watching
            m_BleAdvertisementWatcher.Start();

            // The timer is created on the dispatcher thread.
            App.Current.Dispatcher.Invoke(new Action(() =>
            {
                StartAvailListClearTimer();
            }));
        }

        //Release all required resources of the BLEDevice
        private void ReleaseResources(BLEDevice bleDevice)
        {
            try
            {
                // The watcher is stopped here and restarted by the calling task after the address
                // is removed. The timer is restarted at the end of the try; any exception is only
                // logged.
                m_BleAdvertisementWatcher.Stop();
                m_AvailListClearTimer.Stop();

                if (bleDevice != null)
                {
                    // Unless a TCP disconnect was flagged, the shared copy of connected devices is
                    // emptied and then published as ConnectedManikinStaticDict under
                    // m_ConnectedDictLock, so both names refer to the emptied dictionary.
                    if (!BLEDevice.m_TCPDisconnectDetected)
                    {
                        if (BLEDevice.CopyOfConnectedManikinDict.Count > 0)
                        {
                            BLEDevice.CopyOfConnectedManikinDict.Clear();

                            lock (BLEDevice.m_ConnectedDictLock)
                            {
                                BLEDevice.ConnectedManikinStaticDict = BLEDevice.CopyOfConnectedManikinDict;
                            }
                        }
                    }

                    //Release Device resources
                    bleDevice.ReleaseResouces();
                    bleDevice.Dispose();
                }

                m_AvailListClearTimer.Start();
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in ReleaseResources, Exception Details {0} ", ex.Message.ToString()));
            }
        }

        //Seperate thread to handle BLE device related communication
        private void StartDeviceThreads(ulong bleAddress, ushort manikinPortNumber, string bleManikinName, int manikinType)
        {
            try
            {
                // An async lambda passed to StartNew yields a nested task that is not awaited, so
                // the surrounding catch only sees errors raised while scheduling, not failures
                // inside the lambda.
                Task.Factory.StartNew(async () =>
                {
                    BLEDevice bleDeviceObj = new BLEDevice();
                    // Gives the device an identity such as "name:address".
                    bleDeviceObj.ConnectedManikinName = bleManikinName + ":" + bleAddress;

                    var result = await bleDeviceObj.StartDeviceCommunication(manikinPortNumber, manikinType, bleAddress);

                    if (result == false) //Something unexpected occured in communication
                    {
                        //Release BLEDevice Related Resources
                        ReleaseResources(bleDeviceObj);

                        // Cleared after release so the next release takes the dictionary-clearing
                        // path again.
                        BLEDevice.m_TCPDisconnectDetected = false;

                        // Removing the address inside the lock lets the next advertisement from it
                        // start a fresh task; the watcher is restarted only after that removal.
                        lock (m_BleAdressListLock)
                        {
                            if (m_BleAddressList.Contains(bleAddress))
                            {
                                m_BleAddressList.Remove(bleAddress);
                            }

                            //Start Advertisement watcher again
                            m_BleAdvertisementWatcher.Start();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in StartDeviceThreads, Exception Details {0} ", ex.Message.ToString()));
            }
        }

        public void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {
            string bleManikinName = string.Empty;
            ulong bleAddress = 0;
            ushort manikinPortNumber = 0;

            var manufacturerSections = eventArgs.Advertisement.ManufacturerData;
            // Advertisements with no manufacturer section, or with an empty local name, are
            // ignored.
            if (manufacturerSections.Count > 0)
            {
                //Read Manufacturer data, we need to read Manikin type which in converted into byte stream
                var manufacturerData = manufacturerSections[0];
                if (eventArgs.Advertisement.LocalName.Length > 0)
                {
                    using (var reader = DataReader.FromBuffer(manufacturerData.Data))
                    {
                        // All buffer bytes are read, but only the byte at index 0 is kept as the
                        // type.
                        int manikinType = 0;

                        // Reading bytes form a buffer.
                        for (int index = 0; index < reader.UnconsumedBufferLength; index++)
                        {
                            var bleByteData = reader.ReadByte();
                            if (index == 0)
                            {
                                manikinType = bleByteData;
                            }
                        }

                        bleManikinName = eventArgs.Advertisement.LocalName;
                        bleAddress = eventArgs.BluetoothAddress;

                        if (manikinType == (int)ManikinTypesSK.PCS || manikinType == (int)ManikinTypesSK.CRS)
                        {
                            // Computed on every matching advertisement, but stored only for an
                            // unseen address; a known address keeps the port already in the map.
                            manikinPortNumber = (ushort)(Utility.PORT_STARTING_SERIES + m_PortNumberCount);

                            //Update Overall Device list
                            if (!m_UDPBroadCastMap.ContainsKey(bleAddress))
                            {
                                m_UDPBroadCastMap.Add(bleAddress, manikinPortNumber);
                                m_PortNumberCount++;
                            }

                            // Always true once the block above has run, so a UDP announcement goes
                            // out on every matching advertisement, not just the first.
                            if (m_UDPBroadCastMap.ContainsKey(bleAddress))
                            {
                                //Send Udp Messages
                                m_UdpClient.SendUdpPackets(m_UDPBroadCastMap[bleAddress], bleManikinName);
                            }

                            //Update Manikin names to be displayed
                            App.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                // Built from name, type and address, so Contains keeps one entry
                                // per device until the timer clears the list.
                                string bleManikinData = "Name: " + bleManikinName + ", " + "Type: " + manikinType.ToString() + " (" + bleAddress.ToString() + ")";
                                if (!m_ViewModel.AvailableManikinNames.Contains(bleManikinData))
                                {
                                    //Append devie data
                                    m_ViewModel.AvailableManikinNames.Add(bleManikinData);
                                }
                            }));
                        }

                        // Both checks repeat conditions already met; the locked list test means
                        // only the first advertisement from an address starts a device task, and
                        // its port comes from the map.
                        if (!string.IsNullOrEmpty(bleManikinName) && bleAddress != 0)
                        {
                            if (manikinType == (int)ManikinTypesSK.PCS || manikinType == (int)ManikinTypesSK.CRS) //Manikin Type wise check
                            {
                                lock (m_BleAdressListLock)
                                {
                                    if (!m_BleAddressList.Contains(bleAddress))
                                    {
                                        m_BleAddressList.Add(bleAddress);
                                        //Start a thread for each manikin
                                        StartDeviceThreads(bleAddress, m_UDPBroadCastMap[bleAddress], bleManikinName, manikinType);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
