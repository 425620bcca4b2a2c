/*
 * Reads and writes per-device values in the registry for one serial number. The static constructor
 * builds the machine-wide devices path once. Each instance fixes its serial and, through
 * IsRemoteDevice, whether that device has a key under the current user's devices path, and this
 * flag picks the hive every later method opens. UseFullSN looks up a stored full serial for a
 * ten-character serial. The two setters write string flags, copy a remote device's value into its
 * machine-wide key when that key exists, and fall back to a DynamicInvoke service call when
 * registry access throws.
 */
using System;
using System.Linq;
using HP.SupportFramework.Common.Utilities;
using Microsoft.Win32;

namespace BRIVAZA
{
    internal class FullSNUtil
    {
        private static string _deviceKeyPath;
        private readonly string _sn;
        private bool _isRemoteDevice;

        static FullSNUtil()
        {
            // Utilities.set64BitPath() is inserted right after the Software segment, so every
            // machine-wide lookup in this class goes through this one prefix; the per-user lookups
            // use their own literal path without it.
            _deviceKeyPath = "Software\\" + Utilities.set64BitPath() + "MellaDor\\HPActiveSupport\\Devices";
        }

        public FullSNUtil(string sn)
        {
            // The local PC's own serial is kept as an empty _sn, so UseFullSN returns false for it
            // at the length check and the setters append an empty device name to the devices path.
            if (Utilities.PCSerialNumber == sn)
            {
                _sn = "";
            }
            else
            {
                _sn = sn;
            }
            // Must run after _sn is assigned, because IsRemoteDevice builds its key path from _sn;
            // the flag is computed once, so a per-user key created after construction does not
            // change which hive this instance uses.
            _isRemoteDevice = IsRemoteDevice();
        }

        // Looks up the full serial number stored for a 10 character serial number
        public bool UseFullSN(out string fullSN)
        {
            fullSN = string.Empty;
            // Only serials of exactly ten characters are looked up; any other length, including
            // the empty _sn used for the local PC, returns false with fullSN left empty.
            if (_sn == null || _sn.Length != 10)
            {
                return false;
            }
            RegistryKey devicesKey = null;
            try
            {
                if (_isRemoteDevice)
                {
                    devicesKey = Registry.CurrentUser.OpenSubKey("Software\\MellaDor\\HPSF\\Devices\\");
                }
                else
                {
                    devicesKey = Registry.LocalMachine.OpenSubKey(_deviceKeyPath);
                }
                if (devicesKey == null || devicesKey.SubKeyCount == 0)
                {
                    return false;
                }
                string deviceName = string.Empty;
                // Key names compare without regard to case, as the registry does; Mono keeps
                // them in lower case.
                if (devicesKey.GetSubKeyNames().Contains(_sn, StringComparer.OrdinalIgnoreCase))
                {
                    deviceName = _sn;
                }
                if (deviceName != string.Empty)
                {
                    RegistryKey deviceKey = devicesKey.OpenSubKey(deviceName);
                    string productType = deviceKey.GetValue("ProductType", "").ToString();
                    // An empty ProductType or the value "1" qualifies and any other type returns
                    // false; the full serial is used only when it is non-empty and differs from
                    // _sn, so a stored value equal to the short serial also gives false.
                    if (string.IsNullOrEmpty(productType) || productType.Equals("1"))
                    {
                        string fullSerial = deviceKey.GetValue("FullSerialNumber", "").ToString();
                        if (!string.IsNullOrEmpty(fullSerial) && !fullSerial.Equals(_sn))
                        {
                            fullSN = fullSerial;
                            deviceKey.Close();
                            return true;
                        }
                    }
                    deviceKey.Close();
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in UseFullSN: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            finally
            {
                if (devicesKey != null)
                {
                    devicesKey.Close();
                }
            }
            return false;
        }

        public bool SetUseFullSerial(bool useFullSerial, bool regWriteAbleCheck = false)
        {
            RegistryKey deviceKey = null;
            try
            {
                if (_isRemoteDevice)
                {
                    deviceKey = Registry.CurrentUser.OpenSubKey("Software\\MellaDor\\HPSF\\Devices\\" + _sn, true);
                }
                else
                {
                    deviceKey = Registry.LocalMachine.OpenSubKey(_deviceKeyPath + "\\" + _sn, true);
                }
                // With regWriteAbleCheck nothing is written: the result is true when the key opens
                // for writing and false when it is absent, and when the writable open throws
                // (OpenSubKey does this without permission) the catch returns
                // Utilities.isDeviceAPIAvailable.
                if (!regWriteAbleCheck)
                {
                    // Without the probe, a key that failed to open is null here, so SetValue
                    // throws and control reaches the catch block's service-call fallback; values
                    // are stored as the strings "true" or "false".
                    deviceKey.SetValue("UseFullSerial", useFullSerial ? "true" : "false");
                    if (_isRemoteDevice)
                    {
                        // Remote devices also get the value in the machine-wide key, but only when
                        // that key already exists; it is never created here.
                        RegistryKey localKey = Registry.LocalMachine.OpenSubKey(_deviceKeyPath + "\\" + _sn, true);
                        if (localKey != null)
                        {
                            localKey.SetValue("UseFullSerial", useFullSerial ? "true" : "false");
                            localKey.Close();
                        }
                    }
                }
                return deviceKey != null;
            }
            catch
            {
                if (regWriteAbleCheck)
                {
                    return Utilities.isDeviceAPIAvailable;
                }
                if (Utilities.isDeviceAPIAvailable)
                {
                    // The fallback hands the same property name and string value, with
                    // RegistryValueKind.String, to AddOrModifyDeviceProperty on
                    // Utilities.ServiceInstance and returns its result cast to bool.
                    return (bool)DynamicInvoke.Invoke(Utilities.HPSupportFrameworkServiceManagerDll, Utilities.ServiceInterfaceClass, "AddOrModifyDeviceProperty", new object[] { _sn, "UseFullSerial", useFullSerial ? "true" : "false", RegistryValueKind.String }, Utilities.ServiceInstance, true, false);
                }
                return false;
            }
            finally
            {
                if (deviceKey != null)
                {
                    deviceKey.Close();
                }
            }
        }

        public bool SetResellerCarepack(bool resellerCarepack)
        {
            // Only a true flag is ever written; false returns true without touching the registry,
            // so an existing value is left as it was.
            if (!resellerCarepack)
            {
                return true;
            }
            RegistryKey deviceKey = null;
            try
            {
                if (_isRemoteDevice)
                {
                    deviceKey = Registry.CurrentUser.OpenSubKey("Software\\MellaDor\\HPSF\\Devices\\" + _sn, true);
                    if (deviceKey != null)
                    {
                        deviceKey.SetValue("ResellerCarepack", resellerCarepack ? "true" : "false");
                    }
                    RegistryKey localKey = Registry.LocalMachine.OpenSubKey(_deviceKeyPath + "\\" + _sn, true);
                    if (localKey != null)
                    {
                        localKey.SetValue("ResellerCarepack", resellerCarepack ? "true" : "false");
                        localKey.Close();
                    }
                }
                else
                {
                    deviceKey = Registry.LocalMachine.OpenSubKey(_deviceKeyPath + "\\" + _sn, true);
                    deviceKey.SetValue("ResellerCarepack", resellerCarepack ? "true" : "false");
                }
                // For remote devices the result shows only whether the per-user key opened, even
                // when the machine-wide copy was written; for local devices a missing key throws
                // at SetValue and ends in the catch.
                return deviceKey != null;
            }
            catch
            {
                if (Utilities.isDeviceAPIAvailable)
                {
                    return (bool)DynamicInvoke.Invoke(Utilities.HPSupportFrameworkServiceManagerDll, Utilities.ServiceInterfaceClass, "AddOrModifyDeviceProperty", new object[] { _sn, "ResellerCarepack", resellerCarepack ? "true" : "false", RegistryValueKind.String }, Utilities.ServiceInstance, true, false);
                }
                return false;
            }
            finally
            {
                if (deviceKey != null)
                {
                    deviceKey.Close();
                }
            }
        }

        /// <summary>
        /// A device counts as remote when a key named by _sn exists under the per-user devices
        /// path; any exception while opening it counts as local.
        /// </summary>
        private bool IsRemoteDevice()
        {
            try
            {
                string keyPath = "Software\\MellaDor\\HPSF\\Devices\\" + _sn;
                using (RegistryKey deviceKey = Registry.CurrentUser.OpenSubKey(keyPath))
                {
                    return deviceKey != null;
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
