/*
 * Waits for a USB device to appear, identified by serial number or optionally by description.
 * CheckDeviceConnection does one lookup through Connection.ListUsbDevices, which creates and
 * disposes a temporary connection of the given type each time. WaitForConnection repeats that
 * lookup on a fixed poll schedule. WaitForWmiConnection instead runs the lookup each time Windows
 * Management Instrumentation reports a new USB controller device instance. Both give up after
 * their timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace ZALVERO.ATE.UartConnection
{
    public class DeviceDetectedEventArgs : EventArgs
    {
        public string DeviceName { get; set; }
    }

    public static class UsbDeviceDetection
    {
        private static async Task<bool> CheckDeviceConnection<TUsbConnection>(string usbSerial, bool acceptDescriptions = false, string[] descriptions = null) where TUsbConnection : UsbUartConnection, new()
        {
            IEnumerable<UsbDevice> usbDevices = await Connection.ListUsbDevices<TUsbConnection>();

            // An exact serial match wins. Only when none exists and acceptDescriptions is set does
            // it fall back to the first device whose description is listed and whose LocationId is
            // non-zero.
            UsbDevice result = usbDevices.FirstOrDefault(u => u.SerialNumber == usbSerial);
            switch (result == null && acceptDescriptions)
            {
                case true:
                    // With acceptDescriptions set and descriptions null, Contains throws
                    // ArgumentNullException as soon as any device is listed.
                    result = usbDevices.Where(d => descriptions.Contains(d.Description) && d.LocationId != 0).FirstOrDefault();
                    break;
            }

            switch (result == null)
            {
                case false:
                    Trace.WriteLine("Found: " + result.SerialNumber);
                    return true;
            }

            return false;
        }

        /// <summary>WaitForConnection
        /// Poll until connected, canceled or timeout
        /// </summary>
        public static async Task<bool> WaitForConnection<TUsbConnection>(string usbSerial,
                                                                         CancellationToken token,
                                                                         bool acceptDescriptions = false,
                                                                         string[] descriptions = null,
                                                                         int timeout = 6000,
                                                                         int pollInterval = 500)
                                                                        where TUsbConnection : UsbUartConnection, new()
        {
            // Integer division sets the number of checks: 6000 / 500 gives 12, the first after 500
            // ms; 1000 / 300 gives 3, ending after 900 ms. A pollInterval of 0 throws
            // DivideByZeroException.
            int iterations = timeout / pollInterval;
            for (int i = 0; i < iterations; i++)
            {
                await Task.Delay(pollInterval);
                // The delay is not given the token, so cancellation takes effect only after the
                // current interval ends, as an OperationCanceledException.
                token.ThrowIfCancellationRequested();
                switch (await CheckDeviceConnection<TUsbConnection>(usbSerial, acceptDescriptions, descriptions))
                {
                    case true:
                        return true;
                }
            }

            Trace.WriteLine("Cannot Find: " + usbSerial);
            return false;
        }

        public static async Task<bool> WaitForWmiConnection<TUsbConnection>(string usbSerial, int timeout = 30000) where TUsbConnection : UsbUartConnection, new()
        {
            try
            {
                // WMI is polled for creation events every second. Only devices that arrive after
                // Start raise an event, so a device already present is not reported.
                using (ManagementEventWatcher watcher = new ManagementEventWatcher(new ManagementScope("root\\CIMV2") { Options = { EnablePrivileges = true } }, new WqlEventQuery()
                {
                    EventClassName = "__InstanceCreationEvent",
                    WithinInterval = new TimeSpan(0, 0, 1),
                    Condition = "TargetInstance ISA 'Win32_USBControllerdevice'"
                }))
                {
                    TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(false);
                    EventArrivedEventHandler handler = new EventArrivedEventHandler(async (s, e) =>
                    {
                        // Each event triggers a full device listing matched by serial only, with
                        // no description fallback. TrySetResult keeps the first match.
                        switch (await CheckDeviceConnection<TUsbConnection>(usbSerial))
                        {
                            case true:
                                tcs.TrySetResult(true);
                                break;
                        }
                    });

                    watcher.EventArrived += handler;
                    watcher.Start();

                    await Task.WhenAny(Task.Delay(timeout), tcs.Task);

                    watcher.Stop();
                    watcher.EventArrived -= handler;

                    // On timeout tcs is still incomplete, so the method falls through to false.
                    // Any WMI or listing exception is traced and also yields false.
                    switch (tcs.Task.IsCompleted)
                    {
                        case true: return tcs.Task.Result;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("WMI Error: " + e.Message);
            }

            return false;
        }
    }
}
