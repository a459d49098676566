using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Text;



namespace Welmelio.Pegasus
{
    public enum KeyMapType : byte
    {
        None = 0,
        Keyboard = 0x01,
        MousePointer = 0x02,
        MouseButton = 0x03,
    };

    [Flags]
    public enum MouseButtons : byte
    {
        None = 0,
        Left = 0x01,
        Right = 0x02,
        Middle = 0x04
    };

    public enum KeyMapTableIndex : byte
    {
        Reset = 0,
        Application = 1,
        Disable = 2
    };
 
    public enum Op30KeyCode : ushort
    {
        None                        = 0,            // Invalid key
        StandbyAuto                 = 1,            // Function key
        PowerLight                  = 2,            // Brightness and sound
        GotoVessel                  = 3,            // Position
        PlotMark                    = 4,            // Waypoint and ppint marking
        Chart                       = 5,            // Task bar key
        Echo                        = 6,
        Radar                       = 7,
        Pages                       = 8,
        Menu                        = 9,            // Misc
        WinCycle                    = 10,
        Tick                        = 11,
        Cross                       = 12,
        RangeMinusMob               = 13,
        RangePlusMob                = 14,
        ManOverboard                = 15,           // Alarm and Event key
        CursorUp                    = 257,          // Cursor cross
        CursorUpLeft                = 258,
        CursorLeft                  = 260,
        CursorDownLeft              = 264,
        CursorDown                  = 272,
        CursorDownRight             = 288,
        CursorRight                 = 320,
        CursorUpRight               = 384
    };


    /// <summary>
    /// Layout must match the native driver's entry structure field for field, since it is
    /// marshalled by value.
    /// </summary>
    public struct KeyMapTableEntry
    {
        public Op30KeyCode        op30Key;           // Device key code
        public UInt16            op30KeyTimeout;    // How long key held to trigger
        public KeyMapType         op30KeyMapType;    

        // Key Map
        public KeyboardModifiers asKeyModifier;     // When to prepend modifiers for Key press
        public HidKeyCode         asKey;             // Keyboard key to emulate.

        // Mouse Map
        public sbyte              asMouseSpeedX;     // Mouse Emulation.
        public sbyte              asMouseSpeedY;     //  -ive == left/down
        public MouseButtons       asMouseButton;     // when mapping a button.
    };

    /// <summary>
    /// The native side expects exactly KeyMapMaxTableEntries entries; a shorter or null array fails
    /// when marshalled.
    /// </summary>
    public struct KeyMapTable
    {
        public UInt16 count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = PegasusInterface.KeyMapMaxTableEntries)]
        public KeyMapTableEntry[] entries;
    };

    /// <summary>
    /// Pack = 1 removes padding so each entry is exactly four bytes, as the native table expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MouseAccelerationTableEntry
    {
        public UInt16 msElapsed;
        public UInt16 pixelsPerSecond;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MouseAccelerationTable
    {
        /// <summary>
        /// Count is a single byte here but a UInt16 in KeyMapTable; the two layouts are not
        /// interchangeable.
        /// </summary>
        public byte count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = PegasusInterface.MouseAccelerationMapMaxTableEntries)]
        public MouseAccelerationTableEntry[] entries;
    };


    /// <summary>
    /// Single shared connection to the native driver, created once by the static constructor; every
    /// member calls into the driver and throws on a failure code.
    /// </summary>
    public sealed class PegasusInterface : IDisposable
    {
        ///////////////////////////////////////////////////////////////////////////////
        /// <summary>Native function wrappers</summary>
        ///////////////////////////////////////////////////////////////////////////////
        static class NativeMethods
        {
            [DllImport(DriverInterfaceDll, EntryPoint = "DriverLoad")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults DriverLoad();

            [DllImport(DriverInterfaceDll, EntryPoint = "DriverUnload")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults DriverUnload();

            // Call results
            internal enum CallResults : int
            {
                Success         = 0,
                Failure         = 1,
                NotConnected    = 2,
                Uninitilised    = 3,
                Unknown         = -1
            };

            // Reboot Command
            internal enum RebootCommand : int
            {
                /// <summary>
                /// UpdatePegasusFirmware and UpdateGoldBootloader share 0x1001, so both send the
                /// same command to the device.
                /// </summary>
                WatchdogReset           = 0x1000,
                UpdatePegasusFirmware   = 0x1001,
                UpdateGoldBootloader    = 0x1001,
                UpdateBootloader        = 0x1002,
                GetBootloader1Version   = 0x2000,
                GetBootloader2Version   = 0x2001
            };

            [DllImport(DriverInterfaceDll, EntryPoint = "Reboot")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults Reboot(RebootCommand rebootCmd, out UInt32 status);

            [DllImport(DriverInterfaceDll, EntryPoint = "DriverUsbConnect")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults DriverUsbConnect();

            [DllImport(DriverInterfaceDll, EntryPoint = "DriverUsbDisconnect")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults DriverUsbDisconnect();

            // Configuration Commands
            [DllImport(DriverInterfaceDll, EntryPoint = "GetPowerUpMode")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults GetPowerUpMode(out HostPowerUpMode howItPoweredUp);

            [DllImport(DriverInterfaceDll, EntryPoint = "GetTargetDescriptor")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults GetTargetDescriptor(out TargetDescription descriptor);

            [DllImport(DriverInterfaceDll, EntryPoint = "SetMasterId")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults SetMasterId(UInt32 masterId);

            [DllImport(DriverInterfaceDll, EntryPoint = "GetMasterId")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults GetMasterId(out UInt32 masterId);
    
            [DllImport(DriverInterfaceDll, EntryPoint = "SetGroupId")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults SetGroupId(UInt32 groupId);
        
            [DllImport(DriverInterfaceDll, EntryPoint = "GetGroupId")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults GetGroupId(out UInt32 groupId);

            [DllImport(DriverInterfaceDll, EntryPoint = "SetNmea2kAddress")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults SetNmea2kAddress(UInt32 nmea2kAddr);

            [DllImport(DriverInterfaceDll, EntryPoint = "GetNmea2kAddress")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults GetNmea2kAddress(out UInt32 nmea2kAddr);

            [DllImport(DriverInterfaceDll, EntryPoint = "SetKeyMapping")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults SetKeyMapping(KeyMapTableIndex tableIndex, ref KeyMapTable tableMap);

            [DllImport(DriverInterfaceDll, EntryPoint = "GetKeyMapping")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults GetKeyMapping(KeyMapTableIndex tableIndex, out KeyMapTable tableMap);

            [DllImport(DriverInterfaceDll, EntryPoint = "SetMouseAccelerationTable")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults SetMouseAccelerationTable(ref MouseAccelerationTable mouseTable);

            [DllImport(DriverInterfaceDll, EntryPoint = "GetMouseAccelerationTable")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults GetMouseAccelerationTable(out MouseAccelerationTable mouseTable);

            [DllImport(DriverInterfaceDll, EntryPoint = "SetActiveKeyMap")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults SetActiveKeyMap(KeyMapTableIndex tableIndex);

            [DllImport(DriverInterfaceDll, EntryPoint = "GetActiveKeyMap")][return: MarshalAs(UnmanagedType.I4)]
            internal extern static CallResults GetActiveKeyMap(out KeyMapTableIndex tableIndex);
        }

        ///////////////////////////////////////////////////////////////////////////////
        /// <summary>Defines and constants</summary>
        ///////////////////////////////////////////////////////////////////////////////

        private const string DriverInterfaceDll = "PegasusIntf.dll";
        /// <summary>
        /// Also the marshalled array size of KeyMapTable, so changing it changes the native layout.
        /// </summary>
        public const int KeyMapMaxTableEntries = 40;
        public const int MouseAccelerationMapMaxTableEntries = 10;

        /// <summary>
        /// Filled by the static constructor; a DLL whose major.minor is not listed makes
        /// construction throw.
        /// </summary>
        private static List<Version> SupportedDllVersions = new List<Version>();

        ///////////////////////////////////////////////////////////////////////////////
        /// <summary>Singleton objects</summary>
        ///////////////////////////////////////////////////////////////////////////////
        private static PegasusInterface _singletonCopy;


        /// <summary>
        /// Returns the instance built by the static constructor; if that constructor threw, every
        /// access throws TypeInitializationException.
        /// </summary>
        public static PegasusInterface Instance
        {
            get 
            { 
                return _singletonCopy;
            }
        }


        /// <summary>Accessor for pegasus table</summary>
        public TargetDescription Descriptor
        {
            get
            {
                TargetDescription descriptor = new TargetDescription();
                NativeMethods.CallResults nResult = NativeMethods.GetTargetDescriptor(out descriptor);
                CheckResult(nResult);
                return descriptor;
            }
        }

        /// <summary>get the version number of the DLL</summary>
        /// <remarks>
        /// Return the version of the dll. This is only available at dll load time
        /// and not via the native interface as the native interface has not yet had
        /// its attach function called at this point.
        /// </remarks>
        public Version DllVersion
        {
            get
            {
                // Looked up beside this library, where the driver is loaded from, whatever the
                // current directory.
                string dllname = Path.Combine(Path.GetDirectoryName(typeof(PegasusInterface).Assembly.Location), DriverInterfaceDll);
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(dllname);
                // Only major and minor are compared, so any build or revision of a supported DLL
                // passes.
                return new Version(info.FileMajorPart, info.FileMinorPart);
            }
        }

        /// <summary>get the version number of the pegasus booloader</summary>
        /// <remarks>
        ///     Ask the booloader which version it is. </remarks>
        public Version BootloaderVersion
        {
            get
            {
                UInt32 status;
                // Uses the Reboot entry point with a query command; the version comes back packed
                // in status.
                NativeMethods.CallResults nResult = NativeMethods.Reboot(NativeMethods.RebootCommand.GetBootloader1Version, out status);
                CheckResult(nResult);
                // One byte per part, high to low: status 0x010203 04 gives 1.2.3.4.
                return new Version((int)((status >> 24) & 0xFF),    // Major
                                   (int)((status >> 16) & 0xFF),    // Minor
                                   (int)((status >>  8) & 0xFF),    // Chip
                                   (int)((status >>  0) & 0xFF));   // Bugger
            }
        }

        /// <summary>get the version number of the pegasus booloader</summary>
        /// <remarks>
        /// Ask the booloader which version it is</remarks>
        public Version GoldBootloaderVersion
        {
            get
            {
                UInt32 status;
                NativeMethods.CallResults nResult = NativeMethods.Reboot(NativeMethods.RebootCommand.GetBootloader2Version, out status);
                CheckResult(nResult);
                return new Version((int)((status >> 24) & 0xFF),    // Major
                                   (int)((status >> 16) & 0xFF),    // Minor
                                   (int)((status >>  8) & 0xFF),    // Chip
                                   (int)((status >>  0) & 0xFF));   // Bugger
            }
        }

        /// <summary>How was the pegasus powered up.</summary>
        /// <remarks>
        /// Get the status of the pegasus booloader. thsi will tell it if I was powered. 
        /// Can also be used to see if the cable is inserted.</remarks>
        public HostPowerUpMode PowerUpMode
        {
            get
            {
                HostPowerUpMode status;
                NativeMethods.CallResults nResult = NativeMethods.GetPowerUpMode(out status);
                CheckResult(nResult);
                return status;
            }
        }

        /// <summary> get or set my NMEA network Unique Id</summary>        
        public UInt32 Nmea2000UniqueId
        {
            get
            {
                UInt32 masterId = 0;

                NativeMethods.CallResults nResult = NativeMethods.GetMasterId(out masterId);
                CheckResult(nResult);
                // Masked to the low 21 bits, as the setter does; 0x00300001 reads back as
                // 0x100001.
                masterId = masterId & 0x1FFFFF;
                return masterId;
            }
            set
            {
                // Higher bits are dropped silently, so the value read back may differ from the one
                // set.
                NativeMethods.CallResults nResult = NativeMethods.SetMasterId(value & 0x1FFFFF);
                CheckResult(nResult);
            }
        }

        /// <summary>get or set my NMEA group id</summary>   
        public UInt32 GroupId
        {
            get
            {
                UInt32 groupId = 0;

                NativeMethods.CallResults nResult = NativeMethods.GetGroupId(out groupId);
                CheckResult(nResult);

                return groupId;
            }
            set
            {
                NativeMethods.CallResults nResult = NativeMethods.SetGroupId(value);
                CheckResult(nResult);
            }
        }

        /// <summary>get or set my NMEA Address</summary> 
        public UInt32 Nmea2000Address
        {
            get
            {
                UInt32 nmeaAddress = 0;

                NativeMethods.CallResults nResult = NativeMethods.GetNmea2kAddress(out nmeaAddress);
                CheckResult(nResult);
                return nmeaAddress;
            }
            set
            {
                NativeMethods.CallResults nResult = NativeMethods.SetNmea2kAddress(value);
                CheckResult(nResult);
            }
        }

        /// <summary> get or set what the current keymap should be.
        /// The set function will also download the selected keymap table to the active keymap index.
        /// </summary>
        public KeyMapTableIndex ActiveKeyMap
        {
            get
            {
                KeyMapTableIndex index = KeyMapTableIndex.Reset;

                NativeMethods.CallResults nResult = NativeMethods.GetActiveKeyMap(out index);
                CheckResult(nResult);
                return index;
            }
            set
            {
                NativeMethods.CallResults nResult = NativeMethods.SetActiveKeyMap(value);
                CheckResult(nResult);
            }
        }


        /// <summary> Get or set the mouse settings. </summary>   
        public MouseAccelerationTable MouseAcceleration
        {
            get
            {
                MouseAccelerationTable table = new MouseAccelerationTable();
                // Preallocation is discarded, since the out parameter replaces the whole struct.
                table.entries = new MouseAccelerationTableEntry[MouseAccelerationMapMaxTableEntries];

                NativeMethods.CallResults nResult = NativeMethods.GetMouseAccelerationTable(out table);
                CheckResult(nResult);
                return table;
            }
            set
            {
                // validate inputs.
                if (value.entries == null)
                {
                    throw new ArgumentNullException("entries", "entires cannot be null");
                }
                else if (value.count > value.entries.Length)
                {
                    throw new ArgumentException("not enough entries for supplied count");
                }

                // Create a new mouse mapping. The table is fiexed size so we will copy the
                // number of entries indecated into it.
                // and send that down.
                MouseAccelerationTable table = new MouseAccelerationTable();
                // Always a full fixed-size array so it marshals to the native layout; unused slots
                // stay zero.
                table.entries = new MouseAccelerationTableEntry[MouseAccelerationMapMaxTableEntries];
                for (int i = 0 ; i < value.count ; ++i)
                {
                    table.entries[i] = value.entries[i];
                }
                table.count = value.count;

                // Count is passed through unchanged from the caller and may be up to the array
                // length, which can exceed the table size.
                NativeMethods.CallResults nResult = NativeMethods.SetMouseAccelerationTable(ref table);
                CheckResult(nResult);
            }
        }

        /// <summary>connnect to the pegasus driver</summary>
        public void UsbConnect()
        {
            NativeMethods.CallResults nResult = NativeMethods.DriverUsbConnect();
            CheckResult(nResult);
        }

        /// <summary>disconnnect f the pegasus driver</summary>
        public void UsbDisconnect()
        {
            NativeMethods.CallResults nResult = NativeMethods.DriverUsbDisconnect();
            CheckResult(nResult);
        }

        /// <summary>get the current key mapping for a given table</summary>
        /// 
        /// <param name="tableIndex">
        /// Which keymap do you want mapped. 
        /// <see cref="KeyMapTableIndex"> for valid identifers</param>
        public KeyMapTable GetKeyMapping(KeyMapTableIndex tableIndex)
        {
            KeyMapTable table = new KeyMapTable();
            // Overwritten by the out call, like the mouse table read.
            table.entries = new KeyMapTableEntry[KeyMapMaxTableEntries];

            NativeMethods.CallResults nResult = NativeMethods.GetKeyMapping(tableIndex, out table);
            CheckResult(nResult);
            return table;
        }

        /// <summary>set the current key mapping for a given table</summary>
        /// 
        /// <param name="tableIndex">
        /// Which keymap is being set. 
        /// <see cref="KeyMapTableIndex"> for valid identifers</param>
        ///
        /// <param name="tableMap"/>
        /// how the table should be mapped.
        /// <see cref="KeyMapTable"/>
        public void SetKeyMapping(KeyMapTableIndex tableIndex, KeyMapTable tableMap)
        {
            // validate inputs.
            if (tableMap.entries == null)
            {
                throw new ArgumentNullException("entries", "entires cannot be null");
            }
            else if (tableMap.count > tableMap.entries.Length)
            {
                throw new ArgumentException("not enough entries for supplied count");
            }
        
            // Create a new key mapping. The table is fiexed size so we will copy the
            // number of entries indecated into it.
            // Also, must set total entries list size to maximum ie 40, even if unused entries
            // remain set to zero, otherwise marshalling of struct array won't work 
            // and you will get a runtime error.
            KeyMapTable table = new KeyMapTable();
            table.entries = new KeyMapTableEntry[KeyMapMaxTableEntries];

	        // Copies at most tableMap.count entries; more than KeyMapMaxTableEntries throws
	        // IndexOutOfRangeException here.
	        for (int i = 0; i < tableMap.count ; ++i )
	        {
		        table.entries[i] = tableMap.entries[i];
	        }    
        
            // Count is always sent as the full table size, not the caller's count, so the device
            // receives zeroed entries past the copied ones.
            table.count = (UInt16)table.entries.Length;

            NativeMethods.CallResults nResult = NativeMethods.SetKeyMapping(tableIndex, ref table);
            CheckResult(nResult);
        }


        public void RebootPegasus(RebootMode howToReboot)
        {
            UInt32 status;
            // Starts as Unknown so an unmatched mode falls through to CheckResult and throws
            // InternalException.
            NativeMethods.CallResults nResult = NativeMethods.CallResults.Unknown;

            switch (howToReboot)
            {
                case RebootMode.UpgradeBooloader:
                    nResult = NativeMethods.Reboot(NativeMethods.RebootCommand.UpdateBootloader, out status);
                    break;

                // Sends the same command code as UpgradePegasus, since both enum members equal
                // 0x1001.
                case RebootMode.UpgradeGoldBootloader:
                    nResult = NativeMethods.Reboot(NativeMethods.RebootCommand.UpdatePegasusFirmware, out status);
                    break;

                case RebootMode.UpgradePegasus:
                    nResult = NativeMethods.Reboot(NativeMethods.RebootCommand.UpdatePegasusFirmware, out status);
                    break;

                case RebootMode.WatchdogReset:
                    nResult = NativeMethods.Reboot(NativeMethods.RebootCommand.WatchdogReset, out status);
                    break;
            }


            CheckResult(nResult);
        }

        
        // private implementation
        private PegasusInterface()
        {
            // Load the library 
            NativeMethods.CallResults nResult = NativeMethods.DriverLoad();
            CheckResult(nResult);

            try
            {
                UsbConnect();

                CheckVersions();
            }
            catch
            {
                // Release the driver before the failure leaves, as Dispose does.
                NativeMethods.DriverUsbDisconnect();
                NativeMethods.DriverUnload();
                throw;
            }
        }


        // Parse returned error codes and throw appropriate exception.
        private static void CheckResult(NativeMethods.CallResults result)
        {
            if (result == NativeMethods.CallResults.Failure)
            {
                throw new GeneralFailureException();
            }
            else if (result == NativeMethods.CallResults.Uninitilised)
            {
                throw new NotInitialisedException();
            }
            else if (result == NativeMethods.CallResults.NotConnected)
            {
                throw new NotConnectedException();
            }
            else if (result == NativeMethods.CallResults.Unknown)
            {
                throw new InternalException();
            }
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Disconnect + Close library, this only decrements the
                    // ref count, so other apps may remain attach. 
                    NativeMethods.CallResults nResult;
                    // The disconnect result is ignored so the driver is still unloaded.
                    NativeMethods.DriverUsbDisconnect();
                    nResult = NativeMethods.DriverUnload();
                    // Only Failure and Unknown throw; NotConnected or Uninitilised on unload are
                    // ignored.
                    if (nResult == NativeMethods.CallResults.Failure)
                    {
                        throw new GeneralFailureException();
                    }
                    else if (nResult == NativeMethods.CallResults.Unknown)
                    {
                        throw new InternalException();
                    }
                }
            }

            // Set even on the throwing paths is skipped, since a throw leaves before this line; a
            // later Dispose will retry.
            _disposed = true;
        }

        private void CheckVersions()
        {
            Version version = DllVersion;
            // Version equality compares all set parts, and both sides have only major and minor,
            // so 0.13 matches.
            if(!SupportedDllVersions.Contains(version))
            {
                StringBuilder supportedVersions = new StringBuilder();
                foreach(Version value in SupportedDllVersions)
                {
                    supportedVersions.Append("(" + value + ")");
                }
                throw new VersionMismatchException("Dll Mismatch. got " + version + " expected one of the following: " + supportedVersions.ToString());
            }
        }

        // Flag: Has Dispose already been called?
        private bool _disposed = false;

        #region IDisposable Members

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Supported versions must be added before the instance is built, because the constructor
        /// checks them.
        /// </summary>
        static PegasusInterface()
        {
            SupportedDllVersions.Add(new Version(0,0x0D));
            _singletonCopy = new PegasusInterface();
        }
        #endregion
    }

    // Define any types
    public enum RebootMode : int
    {
        WatchdogReset,
        UpgradePegasus,
        UpgradeBooloader,
        UpgradeGoldBootloader
    };


    public enum HostPowerUpMode : byte
    {
            None = 0x00,        // > Pegasus connected to PC but USB not active
            Single = 0x01,        // > STBY recieved, Pegasus in single mode;
            Group = 0x02,        // > STBY received, Pegasus in group model
            FactoryReset = 0x03,        // > (Reset) Pegasus being functory resed
            Install = 0x04         // Pegasus being factory set up.    
    };


    public struct Firmware
    {
        public byte minor;
        public byte major;
    };

    public struct TargetDescription
    {
        public Firmware version;
        public UInt16 hardwareType;
        public UInt16 hardwareBoardId;
        public UInt32 serialNumber;
    };
}
