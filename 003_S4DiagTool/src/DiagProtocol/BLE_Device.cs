/*
 * Wraps one Windows Bluetooth LE device for the diagnostic protocol layer. It covers opening the
 * device by id, pairing with a PIN, walking its GATT services and characteristics, writing bytes
 * to a characteristic and receiving notification bytes from one subscribed characteristic. Results
 * and errors are reported mostly as text on StatusChanged rather than as exceptions, while
 * notification payloads arrive as raw byte arrays on CharacteristicValueChanged. The order the
 * code supports is: create an instance with FromId_Async, fill DiscoveredServices and
 * DiscoveredCharacteristics with EnumerateGATTInterface_Async, pick characteristics from those
 * lists to write or subscribe to, then call DisconnectDevice to release the subscription, services
 * and device handle. Static helpers turn properties, UUIDs and bytes into display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace DiagProtocol
{
    /// <summary>
    /// Holds at most one device handle and at most one subscribed characteristic. After
    /// DisconnectDevice the device field is null, and DiscoverServicesAsync, Connected and
    /// ConnectionMTU treat that as no device.
    /// </summary>
    public class BLE_Device
    {
        // Events from the device
        public event EventHandler<string>? StatusChanged;
        /// <summary>
        /// Raised from the notification handler with a new array holding the whole received value,
        /// before the matching status message is sent.
        /// </summary>
        public event EventHandler<byte[]>? CharacteristicValueChanged;

        // Connection related variables
        BluetoothLEDevice? device;
        /// <summary>
        /// The only characteristic whose ValueChanged is hooked. Subscribing to another one first
        /// unsubscribes this one, so only one subscription is live at a time.
        /// </summary>
        GattCharacteristic? subscribedCharacteristic;
        /// <summary>
        /// Filled by EnumerateGATTInterface_Async. These service objects are disposed by
        /// DisconnectDevice and again at the start of the next enumeration, so references taken
        /// from this list do not stay usable across those calls.
        /// </summary>
        public List<GattDeviceService> DiscoveredServices { get; private set; } = new();
        /// <summary>
        /// One flat list covering all services, in service order. It is cleared on re-enumeration
        /// and disconnect without disposing its entries.
        /// </summary>
        public List<GattCharacteristic> DiscoveredCharacteristics { get; private set; } = new();
        #region Constructors
        /// <summary>
        /// Hooks ConnectionStatusChanged for the life of the device. DisconnectDevice unhooks it
        /// before disposing the device, so the handler is not left attached to a disposed object.
        /// </summary>
        public BLE_Device(BluetoothLEDevice _device)
        {
            device = _device;
            device.ConnectionStatusChanged += ConnectedDevice_ConnectionStatusChanged;
        }

        /// <summary>
        /// Any exception from the lookup is swallowed. A failed lookup and a lookup that yields no
        /// device both come back as null, so the caller cannot tell them apart.
        /// </summary>
        public static async Task<BLE_Device?> FromId_Async(string deviceId)
        {
            try
            {
                var connectedDevice = await BluetoothLEDevice.FromIdAsync(deviceId);
                if (connectedDevice != null)
                {
                    return new BLE_Device(connectedDevice);
                }
            }
            catch { }
            return null;
        }
        #endregion
        /// <summary>
        /// Tears everything down in a fixed order: notification handler, service sessions and
        /// services, both lists, the status handler, and then the device itself. Once device is
        /// null, a second call does nothing. Unlike UnsubscribeFromNotificationsAsync, this does
        /// not write to the descriptor on the device; it only detaches the local handler.
        /// </summary>
        public void DisconnectDevice()
        {
            if (device != null)
            {
                try
                {
                    // Unsubscribe from notifications
                    if (subscribedCharacteristic != null)
                    {
                        subscribedCharacteristic.ValueChanged -= Characteristic_ValueChanged;
                    }
                    subscribedCharacteristic = null;

                    // Each service's Session is disposed as well as the service.
                    // EnumerateGATTInterface_Async disposes only the services.
                    foreach (var service in DiscoveredServices)
                    {
                        service?.Session.Dispose();
                        service?.Dispose();
                    }

                    DiscoveredServices.Clear();
                    DiscoveredCharacteristics.Clear();

                    device.ConnectionStatusChanged -= ConnectedDevice_ConnectionStatusChanged;
                    // The name is read before Dispose because the status message is built after
                    // the device object has been disposed.
                    string deviceName = device.Name;
                    device.Dispose();
                    device = null;

                    OnStatusChanged($"Disconnected from {deviceName}");
                }
                catch (Exception ex)
                {
                    // If a step throws, the steps after it are skipped, and the fields keep
                    // whatever state they had reached; for example, device may still be set.
                    OnStatusChanged($"Error during disconnect: {ex.Message}");
                }
            }
        }
        /// <summary>
        /// False both after DisconnectDevice, when device is null, and while the system reports the
        /// link as down.
        /// </summary>
        public bool Connected => device != null && device.ConnectionStatus == BluetoothConnectionStatus.Connected;
        
        // Event handler for device connection status changes
        private void ConnectedDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // Every status other than Connected is reported as "Disconnected".
            string status = sender.ConnectionStatus == BluetoothConnectionStatus.Connected ? "Connected" : "Disconnected";
            OnStatusChanged($"Device {sender.Name} connection status changed: {status}");
        }

        /// <summary>
        /// Returns true at once if the system already lists the device as paired, and false if it
        /// says the device cannot pair. Otherwise it runs custom pairing, offering the three kinds
        /// that PairingRequestedHandler answers, with the pin captured in the lambda.
        /// </summary>
        public async Task<bool> PairToDeviceAsync(string pin)
        {
            // For unpaired devices, we need to handle both Just Works and PIN pairing scenarios
            if (device.DeviceInformation.Pairing.IsPaired)
            {
                // Already paired
                return true;
            }
            else if (device.DeviceInformation.Pairing.CanPair)
            {
                //subscribing to the device.DeviceInformation.Pairing.Custom.PairingRequested lets us answer the pairing request,
                //supplying the pin code when the device asks for it
                //without this, the pairing will fail

                TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> handler = (c, a) => PairingRequestedHandler(a, pin);
                device.DeviceInformation.Pairing.Custom.PairingRequested += handler;
                // Awaiting PairAsync is where the request callbacks fire. The handler stays
                // attached until this call finishes.
                var result = await device.DeviceInformation.Pairing.Custom
                    .PairAsync(DevicePairingKinds.ConfirmOnly | DevicePairingKinds.ProvidePin | DevicePairingKinds.ConfirmPinMatch,
                               DevicePairingProtectionLevel.None);
                // Only the exact status Paired counts as success. Every other status, including
                // AlreadyPaired, yields false.
                bool ok = result.Status == DevicePairingResultStatus.Paired;
                // Removal works because it passes the same delegate instance stored in handler. A
                // newly written lambda would not match and would leave the original attached.
                device.DeviceInformation.Pairing.Custom.PairingRequested -= handler;


                return ok;
            }

            return false;

        }

        /// <summary>
        /// Answers each request the system raises during PairAsync according to its kind, and logs
        /// the step to the console. For ConfirmPinMatch it prints the device's pin and accepts
        /// without comparing it to anything. Any kind other than the three handled here throws.
        /// </summary>
        private static void PairingRequestedHandler(DevicePairingRequestedEventArgs args, string pin)
        {
            switch (args.PairingKind)
            {
                case DevicePairingKinds.ConfirmOnly:
                    Console.WriteLine("Pairing mode: ConfirmOnly");
                    args.Accept();
                    break;

                case DevicePairingKinds.ProvidePin:
                    Console.WriteLine("Pairing mode: ProvidePin");
                    Console.WriteLine($"Pin is requested by the device. Using '{pin}' as a pin code");
                    args.Accept(pin);
                    break;

                case DevicePairingKinds.ConfirmPinMatch:
                    Console.WriteLine("Pairing mode: ConfirmPinMatch");
                    Console.WriteLine($"The device's pin code: '{args.Pin}'");
                    Console.WriteLine("Waiting for the target device to accept the pairing (you probably need to follow the instructions on the target device's screen)");
                    args.Accept();
                    break;
                default:
                    Console.WriteLine($"Unexpected pairing type: {args.PairingKind}");
                    throw new System.Exception();
            }
        }
        

        /// <summary>
        /// Replaces the contents of both lists rather than appending to them. Characteristics are
        /// fetched one service at a time, each awaited before the next. If service discovery fails,
        /// both lists end up empty. If one service's characteristics fail, nothing is added for
        /// that service and the loop goes on with the rest.
        /// </summary>
        public async Task EnumerateGATTInterface_Async()
        {
            // Clear previous discoveries
            foreach (var service in DiscoveredServices)
            {
                service?.Dispose();
            }

            DiscoveredServices.Clear();
            DiscoveredCharacteristics.Clear();
            
            // Discover services and their characteristics
            DiscoveredServices.AddRange(await DiscoverServicesAsync());
            foreach (var service in DiscoveredServices)
            {
                DiscoveredCharacteristics.AddRange(await DiscoverCharacteristicsAsync(service));
            }
        }

        /// <summary>
        /// Returns a new list and does not touch DiscoveredServices. It returns empty in three
        /// cases, no device, a non-success status, or an exception, and each case sends its own
        /// status message.
        /// </summary>
        public async Task<List<GattDeviceService>> DiscoverServicesAsync()
        {
            List<GattDeviceService> result = [];

            if (device == null)
            {
                OnStatusChanged("No device connected");
                return [];
            }

            // Discover services
            try
            {
                var servicesResult = await device.GetGattServicesAsync();
                if (servicesResult.Status == GattCommunicationStatus.Success)
                {
                    foreach (var service in servicesResult.Services)
                    {
                        result.Add(service);
                    }

                    OnStatusChanged($"Discovered {result.Count} services");
                    return result;
                }
                else
                {
                    OnStatusChanged($"Failed to discover services: {servicesResult.Status}");
                    return [];
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged($"Error discovering services: {ex.Message}");
                return [];
            }
        }

        /// <summary>
        /// Returns an empty list for a null service, a non-success status or an exception. Each
        /// case is reported on StatusChanged rather than thrown.
        /// </summary>
        public async Task<List<GattCharacteristic>> DiscoverCharacteristicsAsync(GattDeviceService service)
        {
            List<GattCharacteristic> result = [];

            if (service == null)
            {
                OnStatusChanged("Invalid service");
                return result;
            }
            try
            {
                var characteristicsResult = await service.GetCharacteristicsAsync();
                if (characteristicsResult.Status == GattCommunicationStatus.Success)
                {
                    foreach (var characteristic in characteristicsResult.Characteristics)
                    {
                        result.Add(characteristic);
                    }

                    OnStatusChanged($"Discovered {result.Count} characteristics for service {service.Uuid}");
                }
                else
                {
                    OnStatusChanged($"Failed to discover characteristics: {characteristicsResult.Status}");
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged($"Error discovering characteristics: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Not called during enumeration; descriptors are fetched only when a caller asks for them.
        /// A failure or exception gives an empty list plus a status message.
        /// </summary>
        public async Task<List<GattDescriptor>> DiscoverDescriptorsAsync(GattCharacteristic characteristic)
        {
            List<GattDescriptor> result = [];

            if (characteristic == null)
            {
                OnStatusChanged("Invalid characteristic");
                return result;
            }
            try
            {
                var descriptorsResult = await characteristic.GetDescriptorsAsync();
                if (descriptorsResult.Status == GattCommunicationStatus.Success)
                {
                    foreach (var descriptor in descriptorsResult.Descriptors)
                    {
                        result.Add(descriptor);
                    }
                }
                else
                {
                    OnStatusChanged($"Failed to discover characteristics: {descriptorsResult.Status}");
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged($"Error discovering characteristics: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Accepts a characteristic that has either write property. When both are present it
        /// chooses WriteWithResponse. For example, Write|WriteWithoutResponse gives
        /// WriteWithResponse, and WriteWithoutResponse alone gives WriteWithoutResponse. Every
        /// failure path returns false with a status message instead of throwing.
        /// </summary>
        public async Task<bool> WriteCharacteristicValueAsync(GattCharacteristic characteristic, byte[] data)
        {
            if (characteristic == null)
            {
                OnStatusChanged("Invalid characteristic");
                return false;
            }

            try
            {
                // Check if the characteristic supports write
                if (!characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write) &&
                    !characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                {
                    OnStatusChanged("Characteristic does not support writing");
                    return false;
                }

                // The writer collects the bytes, and DetachBuffer hands them over as the buffer to
                // send. The using block disposes the writer once the write has completed.
                using (var writer = new DataWriter())
                {
                    // Write the data to the buffer
                    writer.WriteBytes(data);

                    // Determine the write option based on the characteristic properties
                    GattWriteOption writeOption = characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write)
                        ? GattWriteOption.WriteWithResponse
                        : GattWriteOption.WriteWithoutResponse;

                    // Write the data to the characteristic
                    var result = await characteristic.WriteValueAsync(writer.DetachBuffer(), writeOption);
                    if (result == GattCommunicationStatus.Success)
                    {
                        OnStatusChanged($"Wrote value to characteristic {characteristic.Uuid}");
                        return true;
                    }
                    else
                    {
                        OnStatusChanged($"Failed to write to characteristic: {result}");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged($"Error writing to characteristic: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The property check runs before the old subscription is dropped, so an unsupported
        /// characteristic leaves the current subscription untouched. Past that check the previous
        /// subscription is always removed, even if it is the same characteristic, and the result of
        /// that removal is ignored.
        /// </summary>
        public async Task<bool> SubscribeToNotificationsAsync(GattCharacteristic characteristic)
        {
            if (characteristic == null)
            {
                OnStatusChanged("Invalid characteristic");
                return false;
            }
            try
            {
                // Configure to use notifications
                if (!characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify) &&
                    !characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
                {
                    OnStatusChanged("Characteristic does not support notifications or indications");
                    return false;
                }

                await UnsubscribeFromNotificationsAsync();

                // Enable notifications or indications based on what's supported
                GattCommunicationStatus result;
                // Notify takes priority over Indicate when the characteristic offers both.
                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    result = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.Notify);
                }
                else
                {
                    result = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.Indicate);
                }

                // The handler is attached only after the device accepted the descriptor write. If
                // the write fails, the old subscription is already gone and nothing is subscribed.
                if (result == GattCommunicationStatus.Success)
                {
                    subscribedCharacteristic = characteristic;
                    subscribedCharacteristic.ValueChanged += Characteristic_ValueChanged;

                    OnStatusChanged($"Subscribed to notifications from characteristic {characteristic.Uuid}");
                    return true;
                }
                else
                {
                    OnStatusChanged($"Failed to subscribe to notifications: {result}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged($"Error subscribing to notifications: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Returns true when nothing is subscribed. The handler is detached and the field cleared
        /// whether or not the descriptor write succeeded; the return value reflects only that
        /// write's status.
        /// </summary>
        public async Task<bool> UnsubscribeFromNotificationsAsync()
        {
            if (subscribedCharacteristic == null)
            {
                return true;
            }

            try
            {
                // Disable notifications
                var result = await subscribedCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.None);

                subscribedCharacteristic.ValueChanged -= Characteristic_ValueChanged;
                subscribedCharacteristic = null;

                OnStatusChanged($"Unsubscribed from notifications");
                return result == GattCommunicationStatus.Success;
            }
            catch (Exception ex)
            {
                // The listener goes with the subscription even when the device could not be told.
                if (subscribedCharacteristic != null)
                {
                    subscribedCharacteristic.ValueChanged -= Characteristic_ValueChanged;
                    subscribedCharacteristic = null;
                }
                OnStatusChanged($"Error unsubscribing from notifications: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Copies the entire unread length of the buffer into a new array. Because the event is
        /// raised inside the try, an exception thrown by a CharacteristicValueChanged subscriber is
        /// caught here and reported as "Error processing notification".
        /// </summary>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                var reader = DataReader.FromBuffer(args.CharacteristicValue);
                byte[] data = new byte[reader.UnconsumedBufferLength];
                reader.ReadBytes(data);

                OnCharacteristicValueChanged(data);
                // The payload is shown with BytesToHexString; for example, the bytes 0x01 0xAB
                // appear as "01 AB".
                OnStatusChanged($"Received notification from {sender.Uuid}: {BytesToHexString(data)}");
            }
            catch (Exception ex)
            {
                OnStatusChanged($"Error processing notification: {ex.Message}");
            }
        }

        /// <summary>
        /// Virtual so that a derived class can intercept payloads before subscribers see them.
        /// </summary>
        protected virtual void OnCharacteristicValueChanged(byte[] value)
        {
            CharacteristicValueChanged?.Invoke(this, value);
        }

        public async Task<int> ConnectionMTU()
        {
            // No device after a disconnect: no connection, so no MTU (as ConnectionInterval answers 0).
            if (device == null) return 0;
            // Opens a GATT session from the device's Bluetooth id and returns its MaxPduSize. The
            // using declaration disposes the session when the method returns.
            using var session = await Windows.Devices.Bluetooth.GenericAttributeProfile.GattSession.FromDeviceIdAsync(device.BluetoothDeviceId);
            return session.MaxPduSize;
        }

        public int ConnectionInterval()
        {
            return 0;
        }

        protected virtual void OnStatusChanged(string status)
        {
            // A null status is passed to subscribers as an empty string, so handlers never receive
            // null.
            StatusChanged?.Invoke(this, status ?? "");
        }
    #region Conversions and helpers
        /// <summary>
        /// Checks only these five flags, in this fixed order, and ignores all others. For example,
        /// Read|Notify gives "Read, Notify", and a value with none of the five gives "".
        /// </summary>
        public static string GetCharacteristicPropertiesString(GattCharacteristicProperties properties)
        {
            List<string> propStrings = new List<string>();
            if (properties.HasFlag(GattCharacteristicProperties.Read))
                propStrings.Add("Read");
            if (properties.HasFlag(GattCharacteristicProperties.Write))
                propStrings.Add("Write");
            if (properties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                propStrings.Add("WriteWoResp");
            if (properties.HasFlag(GattCharacteristicProperties.Notify))
                propStrings.Add("Notify");
            if (properties.HasFlag(GattCharacteristicProperties.Indicate))
                propStrings.Add("Indicate");

            return string.Join(", ", propStrings);
        }

        /// <summary>
        /// Guid.ToString() with no format gives lowercase hex digits separated by hyphens, so each
        /// case label must be written in that form to match. Any UUID not listed is returned as
        /// "Unknown Service: " followed by the same text.
        /// </summary>
        public static string GetServiceName(Guid serviceUuid)
        {
            // Common BLE service UUIDs
            switch (serviceUuid.ToString())
            {
                case "00001800-0000-1000-8000-00805f9b34fb":
                    return "Generic Access";
                case "00001801-0000-1000-8000-00805f9b34fb":
                    return "Generic Attribute";
                case "0000180a-0000-1000-8000-00805f9b34fb":
                    return "Device Information";
                case "0000180f-0000-1000-8000-00805f9b34fb":
                    return "Battery Service";
                case "00001810-0000-1000-8000-00805f9b34fb":
                    return "Blood Pressure";
                case "00001812-0000-1000-8000-00805f9b34fb":
                    return "HID";
                case "00001818-0000-1000-8000-00805f9b34fb":
                    return "Cycling Power";
                case "00001819-0000-1000-8000-00805f9b34fb":
                    return "Location and Navigation";
                default:
                    return $"Unknown Service: {serviceUuid}";
            }
        }

        /// <summary>
        /// Matches the same lowercase hyphenated Guid text as GetServiceName. UUIDs that are not
        /// listed fall through to "Unknown Characteristic: " followed by the UUID.
        /// </summary>
        public static string GetCharacteristicName(Guid characteristicUuid)
        {
            // Common BLE characteristic UUIDs
            switch (characteristicUuid.ToString())
            {
                case "00002a00-0000-1000-8000-00805f9b34fb":
                    return "Device Name";
                case "00002a01-0000-1000-8000-00805f9b34fb":
                    return "Appearance";
                case "00002a05-0000-1000-8000-00805f9b34fb":
                    return "Service Changed";
                case "00002a19-0000-1000-8000-00805f9b34fb":
                    return "Battery Level";
                case "00002a24-0000-1000-8000-00805f9b34fb":
                    return "Model Number String";
                case "00002a25-0000-1000-8000-00805f9b34fb":
                    return "Serial Number String";
                case "00002a26-0000-1000-8000-00805f9b34fb":
                    return "Firmware Revision String";
                case "00002a27-0000-1000-8000-00805f9b34fb":
                    return "Hardware Revision String";
                case "00002a28-0000-1000-8000-00805f9b34fb":
                    return "Software Revision String";
                case "00002a29-0000-1000-8000-00805f9b34fb":
                    return "Manufacturer Name String";
                default:
                    return $"Unknown Characteristic: {characteristicUuid}";
            }
        }
        /// <summary>
        /// Returns the literal text "null" for a null array. An empty array gives "".
        /// </summary>
        public static string BytesToHexString(byte[] bytes)
        {
            if (bytes == null) return "null";
            // BitConverter writes uppercase hex pairs joined by hyphens, and Replace turns the
            // hyphens into spaces. For example, 0x0A 0xFF 0x10 becomes "0A-FF-10" and then "0A FF
            // 10".
            return BitConverter.ToString(bytes).Replace("-", " ");
        }

        #endregion
    }
}
