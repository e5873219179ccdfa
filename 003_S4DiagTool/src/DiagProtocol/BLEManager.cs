using System;
using System.Collections.Generic;
using System.Management;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace DiagProtocol
{
    /// <summary>
    /// All state is static and shared across the process. Every Start method stops the current scan
    /// first, so only one watcher runs at a time.
    /// </summary>
    public static class BLEManager
    {
        private static BluetoothLEAdvertisementWatcher advertisementWatcher = null;
        private static DeviceWatcher deviceWatcher = null;
        /// <summary>
        /// The devices in this list are disposed by ClearDiscoveredDevices and by a Removed event.
        /// A reference a caller still holds is then a disposed object.
        /// </summary>
        public static List<BluetoothLEDevice> DiscoveredDevices { get; private set; } = new List<BluetoothLEDevice>();
        public static bool IsScanning { get; private set; } = false;
        /// <summary>
        /// For advertisement scans the keys are the Bluetooth address as a decimal string; for
        /// device-watcher scans they are DeviceInformation ids. The set is also the lock object for
        /// the advertisement handler.
        /// </summary>
        private static HashSet<string> discoveredDeviceIds = new HashSet<string>();

        // Dictionary to map BluetoothLEDevice to its DeviceInformation id (for removal)
        private static Dictionary<string, BluetoothLEDevice> deviceDictionary = new Dictionary<string, BluetoothLEDevice>();

        // Event to notify when a new device is discovered
        public static event EventHandler<(BluetoothLEDevice Device, BluetoothLEAdvertisementReceivedEventArgs AdvertisementArgs)> DeviceDiscovered;

        // Event to notify when the scanning status changes
        public static event EventHandler<string> StatusChanged;

        // Method to check if Bluetooth is enabled on the system
        public static bool IsBluetoothEnabled()
        {
            // A WMI failure of any kind reports Bluetooth as unavailable.
            try
            {
                // A basic check - we need to see if Bluetooth services are running and available
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE (PNPClass = 'Bluetooth' OR PNPClass = 'Bluetooth LE')"))
                {
                    var devices = searcher.Get();
                    foreach (var device in devices)
                    {
                        // Missing properties become empty strings, so the Contains checks below
                        // never see null.
                        string description = device["Description"]?.ToString() ?? "";
                        string name = device["Name"]?.ToString() ?? "";
                        
                        // Check if it's a BLE device or adapter
                        if (description.Contains("LE") || name.Contains("LE") || 
                            description.ToLower().Contains("low energy") || name.ToLower().Contains("low energy"))
                        {
                            return true; // Found a Bluetooth LE device/adapter
                        }
                    }
                    
                    // If no specific LE devices found, but Bluetooth is present, still return true
                    // as regular Bluetooth devices can also be used for scanning
                    return devices.Count > 0;
                }
            }
            catch
            {
                return false;
            }
        }

        // Method to start scanning for BLE devices using Advertisement API
        public static void StartAdvertisementScanning(BluetoothLEScanningMode scanMode = BluetoothLEScanningMode.Active, 
                                                     int signalStrengthThreshold = -80)
        {
            // A restart stops the running scan, and the clear below disposes its devices, so
            // subscribers start from an empty list.
            if (IsScanning)
            {
                StopScanning();
            }

            // Clear the discovered devices list
            ClearDiscoveredDevices();

            try
            {
                // Initialize the advertisement watcher
                advertisementWatcher = new BluetoothLEAdvertisementWatcher
                {
                    ScanningMode = scanMode
                };

                // Set the signal strength filter (to limit to devices within direct "line" of the host machine)
                advertisementWatcher.SignalStrengthFilter.InRangeThresholdInDBm = (short)signalStrengthThreshold;

                // Register for the received event
                advertisementWatcher.Received += AdvertisementWatcher_Received;
                // Lets a stop that Windows initiates reset IsScanning. StopScanning detaches this
                // handler before calling Stop, so its own stops don't go through here.
                advertisementWatcher.Stopped += AdvertisementWatcher_Stopped;

                // Start scanning
                advertisementWatcher.Start();
                // Set only after Start returns, so a throwing Start leaves IsScanning false.
                IsScanning = true;

                OnStatusChanged("Started scanning for BLE devices using Advertisement Watcher...");
            }
            catch (Exception ex)
            {
                OnStatusChanged("Error starting BLE scan: " + ex.Message);
            }
        }

        // Method to start scanning for BLE devices using Device Watcher (more comprehensive)
        public static void StartDeviceWatcherScanning(bool includeOnlyPairedDevices = false)
        {
            if (IsScanning)
            {
                StopScanning();
            }

            // Clear the discovered devices list
            ClearDiscoveredDevices();

            // The selector filters on the pairing state itself: true gives paired devices, false
            // gives unpaired ones. DeviceAddress and IsConnected are requested as extra properties
            // on each DeviceInformation.
            try
            {
                // Initialize the device watcher with filter
                deviceWatcher = 
                    DeviceInformation.CreateWatcher(BluetoothLEDevice.GetDeviceSelectorFromPairingState(includeOnlyPairedDevices), 
                        new string[] { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected" });

                // Register for device watcher events
                deviceWatcher.Added += DeviceWatcher_Added;
                deviceWatcher.Updated += DeviceWatcher_Updated;
                deviceWatcher.Removed += DeviceWatcher_Removed;
                deviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
                deviceWatcher.Stopped += DeviceWatcher_Stopped;

                // Start scanning
                deviceWatcher.Start();
                // Set only after Start returns, as in the advertisement path.
                IsScanning = true;

                OnStatusChanged("Started scanning for BLE devices using Device Watcher...");
            }
            catch (Exception ex)
            {
                OnStatusChanged("Error starting device watcher: " + ex.Message);
            }
        }

        // Method to start scanning for specific service UUIDs (if known)
        public static void StartScanningForService(Guid serviceUuid)
        {
            if (IsScanning)
            {
                StopScanning();
            }

            // Clear the discovered devices list
            ClearDiscoveredDevices();

            try
            {
                // Create watcher specifically for devices advertising the service
                advertisementWatcher = new BluetoothLEAdvertisementWatcher();

                BluetoothLEAdvertisementFilter filter = new BluetoothLEAdvertisementFilter();
                var dataSection = new BluetoothLEAdvertisementDataSection();
                dataSection.DataType = 0x07; // Complete list of 128-bit service UUIDs
                using (var writer = new DataWriter())
                {
                    writer.WriteGuid(serviceUuid);
                    // The buffer is detached before the writer is disposed, so it remains valid as
                    // the filter's data.
                    dataSection.Data = writer.DetachBuffer();
                }

                filter.Advertisement.DataSections.Add(dataSection);
                advertisementWatcher.AdvertisementFilter = filter;

                // Register for the received event
                advertisementWatcher.Received += AdvertisementWatcher_Received;
                advertisementWatcher.Stopped += AdvertisementWatcher_Stopped;

                // Start scanning
                advertisementWatcher.Start();
                IsScanning = true;

                OnStatusChanged($"Started scanning for devices with service UUID: {serviceUuid}");
            }
            catch (Exception ex)
            {
                OnStatusChanged("Error starting service-specific scan: " + ex.Message);
            }
        }

        // Method to stop scanning
        public static void StopScanning()
        {
            try
            {
                // Stop advertisement watcher if active
                if (advertisementWatcher != null && advertisementWatcher.Status != BluetoothLEAdvertisementWatcherStatus.Aborted)
                {
                    // Handlers come off before Stop, so IsScanning is reset at the end of this
                    // method instead of by the Stopped handlers.
                    advertisementWatcher.Received -= AdvertisementWatcher_Received;
                    advertisementWatcher.Stopped -= AdvertisementWatcher_Stopped;
                    advertisementWatcher.Stop();
                    advertisementWatcher = null;
                }

                // Stop device watcher if active
                if (deviceWatcher != null)
                {
                    if (deviceWatcher.Status == DeviceWatcherStatus.Started || deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
                    {
                        deviceWatcher.Added -= DeviceWatcher_Added;
                        deviceWatcher.Updated -= DeviceWatcher_Updated;
                        deviceWatcher.Removed -= DeviceWatcher_Removed;
                        deviceWatcher.EnumerationCompleted -= DeviceWatcher_EnumerationCompleted;
                        deviceWatcher.Stopped -= DeviceWatcher_Stopped;
                        deviceWatcher.Stop();
                        deviceWatcher = null;
                    }
                }

                IsScanning = false;
                OnStatusChanged("Stopped scanning for BLE devices");
            }
            catch (Exception ex)
            {
                OnStatusChanged("Error stopping scan: " + ex.Message);
            }
        }

        // Method to clear previously discovered devices
        public static void ClearDiscoveredDevices()
        {
            // Devices are disposed before the collections are cleared. Devices already handed out
            // through DeviceDiscovered are disposed as well.
            foreach (var device in DiscoveredDevices) device.Dispose();
            DiscoveredDevices.Clear();
            deviceDictionary.Clear();
            discoveredDeviceIds.Clear();
            OnStatusChanged("Cleared discovered devices list");
        }

        // Event handler for when an advertisement is received
        private static async void AdvertisementWatcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            string deviceId = args.BluetoothAddress.ToString();

            // Check for duplicates to avoid multiple entries for the same device; advertisements arrive
            // on several threads at once, so the check and the adds are made under one lock
            bool isNew;
            // The id is reserved before the await. A concurrent advertisement from the same
            // address then sees it taken and doesn't create a second device while this one
            // resolves.
            lock (discoveredDeviceIds) isNew = discoveredDeviceIds.Add(deviceId);
            if (isNew)
            {
                // Try to get the BluetoothLEDevice from the address
                try
                {
                    // Awaiting here lets other advertisements be handled in the meantime, which is
                    // why the id had to be reserved first.
                    BluetoothLEDevice device = await BluetoothLEDevice.FromBluetoothAddressAsync(args.BluetoothAddress);
                    
                    if (device != null)
                    {
                        lock (discoveredDeviceIds)
                        {
                            // Map the device to the device ID for later removal
                            deviceDictionary[deviceId] = device;

                            DiscoveredDevices.Add(device);
                        }

                        // Notify subscribers about the discovered device
                        OnDeviceDiscovered(device, args);
                        OnStatusChanged($"Discovered device: {device.Name}, RSSI: {args.RawSignalStrengthInDBm} dBm");
                    }
                    // Not found this time: its next advertisement tries again.
                    else lock (discoveredDeviceIds) discoveredDeviceIds.Remove(deviceId);
                }
                catch (Exception ex)
                {
                    // Releasing the id lets a later advertisement from the same address retry.
                    lock (discoveredDeviceIds) discoveredDeviceIds.Remove(deviceId);
                    OnStatusChanged($"Error connecting to device {deviceId}: {ex.Message}");
                }
            }
        }

        // Event handler for when the scan stops
        private static void AdvertisementWatcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            IsScanning = false;
            OnStatusChanged("Advertisement watcher stopped");
        }

        // Event handler for when a device is added
        private static async void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            // Check if device is already discovered
            if (!discoveredDeviceIds.Contains(deviceInfo.Id))
            {
                discoveredDeviceIds.Add(deviceInfo.Id);

                try
                {
                    BluetoothLEDevice device = await BluetoothLEDevice.FromIdAsync(deviceInfo.Id);
                    
                    if (device != null)
                    {
                        // Map the device to the device info ID for later removal
                        deviceDictionary[deviceInfo.Id] = device;
                        
                        DiscoveredDevices.Add(device);

                        // Notify subscribers about the discovered device
                        OnDeviceDiscovered(device, null);
                        OnStatusChanged($"Discovered device: {device.Name}");
                    }
                }
                catch (Exception ex)
                {
                    OnStatusChanged($"Error processing added device: {ex.Message}");
                }
            }
        }

        // Event handler for when device info is updated
        private static void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
        }

        // Event handler for when device info is removed (e.g., device moves out of range)
        private static void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            try
            {
                // Find and remove the device from the discovered devices collection
                if (deviceDictionary.TryGetValue(deviceInfoUpdate.Id, out BluetoothLEDevice removedDevice))
                {
                    // Remove from the discovered devices collection
                    DiscoveredDevices.Remove(removedDevice);
                    
                    // Remove from dictionary and ID collection
                    deviceDictionary.Remove(deviceInfoUpdate.Id);
                    // Dropping the id lets the device be added again if it reappears.
                    discoveredDeviceIds.Remove(deviceInfoUpdate.Id);
                    
                    // Dispose the device if needed
                    removedDevice?.Dispose();
                    
                    OnStatusChanged($"Device removed: {deviceInfoUpdate.Id}");
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged($"Error processing removed device: {ex.Message}");
            }
        }

        // Event handler for when enumeration completes
        private static void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object args)
        {
            OnStatusChanged("Device enumeration completed");
        }

        // Event handler for when the watcher stops
        private static void DeviceWatcher_Stopped(DeviceWatcher sender, object args)
        {
            IsScanning = false;
            OnStatusChanged("Device watcher stopped");
        }

        // Private method to trigger the DeviceDiscovered event
        private static void OnDeviceDiscovered(BluetoothLEDevice device, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // The sender is null because the class is static.
            DeviceDiscovered?.Invoke(null, (device, args));
        }

        // Private method to trigger the StatusChanged event
        private static void OnStatusChanged(string status)
        {
            StatusChanged?.Invoke(null, status);
        }
    }
}
