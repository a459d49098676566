/*
 * Exercises PegasusInterface on a connected device: reconnecting, identity and version reads, NMEA
 * 2000 settings, key map and mouse acceleration tables, and reboot modes. Most tests write a value
 * and read it back through the matching property or getter. They also check the exceptions thrown
 * for null entry arrays, counts larger than the array, and out-of-range indexes or modes. The
 * Table helper builds full-size key map tables and is also used by KeyMappingTests.
 */
using System;
using System.IO;
using Xunit;

namespace Welmelio.Pegasus.Tests
{
    public class PegasusInterfaceTests
    {
        /// <summary>
        /// Every test object takes PegasusInterface.Instance, so all tests here work through that
        /// one object.
        /// </summary>
        private readonly PegasusInterface pegasus = PegasusInterface.Instance;

        /// <summary>A full-size table whose first entries are the ones given.</summary>
        internal static KeyMapTable Table(params KeyMapTableEntry[] used)
        {
            // The entries array always has KeyMapMaxTableEntries slots, and count says how many of
            // them lead it. For example, two entries give a count of 2 with slots 0 and 1 filled
            // and the rest default. Table() with no arguments gives count 0 and all-default
            // entries, which the tests use to clear a slot.
            KeyMapTable table = new KeyMapTable { count = (UInt16)used.Length, entries = new KeyMapTableEntry[PegasusInterface.KeyMapMaxTableEntries] };
            // Passing more entries than the maximum makes CopyTo throw an ArgumentException.
            used.CopyTo(table.entries, 0);
            return table;
        }

        [Fact]
        public void ConnectsAndReconnects()
        {
            string directory = Environment.CurrentDirectory;
            // DllVersion is read with the working directory moved to the temp folder, and finally
            // restores it so later tests see the original directory.
            Environment.CurrentDirectory = Path.GetTempPath();
            try { Assert.Equal(new Version(0, 13), pegasus.DllVersion); }
            finally { Environment.CurrentDirectory = directory; }
            Assert.Equal(HostPowerUpMode.Single, pegasus.PowerUpMode);
            pegasus.UsbDisconnect();
            // While the device is disconnected, reading GroupId throws NotConnectedException;
            // after UsbConnect, reads work again.
            Assert.Throws<NotConnectedException>(() => pegasus.GroupId);
            pegasus.UsbConnect();
            Assert.Equal(HostPowerUpMode.Single, pegasus.PowerUpMode);
        }

        [Fact]
        public void ReadsTheDeviceIdentity()
        {
            TargetDescription descriptor = pegasus.Descriptor;
            Assert.Equal(1, descriptor.version.major);
            Assert.Equal(4, descriptor.version.minor);
            Assert.Equal(0x0030, descriptor.hardwareType);
            Assert.Equal(0x0002, descriptor.hardwareBoardId);
            Assert.Equal(0x00012345u, descriptor.serialNumber);
            Assert.Equal(new Version(1, 2, 3, 4), pegasus.BootloaderVersion);
            Assert.Equal(new Version(2, 0, 1, 5), pegasus.GoldBootloaderVersion);
            Assert.Equal(HostPowerUpMode.Single, pegasus.PowerUpMode);
        }

        [Fact]
        public void Nmea2000SettingsReadBack()
        {
            pegasus.GroupId = 7;
            pegasus.Nmea2000Address = 42;
            // Only the lower bits are kept: 0x00300001 reads back as 0x100001, so bit 21 is
            // dropped while bit 20 stays.
            pegasus.Nmea2000UniqueId = 0x00300001;
            Assert.Equal(7u, pegasus.GroupId);
            Assert.Equal(42u, pegasus.Nmea2000Address);
            Assert.Equal(0x100001u, pegasus.Nmea2000UniqueId);
        }

        [Fact]
        public void KeyMapTablesReadBack()
        {
            KeyMapTable table = Table(
                new KeyMapTableEntry { op30Key = Op30KeyCode.Menu, op30KeyTimeout = 500, op30KeyMapType = KeyMapType.MouseButton,
                                       asMouseButton = MouseButtons.Left | MouseButtons.Middle },
                new KeyMapTableEntry { op30Key = Op30KeyCode.CursorDownRight, op30KeyMapType = KeyMapType.Keyboard,
                                       asKeyModifier = KeyboardModifiers.RightGui, asKey = HidKeyCode.Application });
            pegasus.SetKeyMapping(KeyMapTableIndex.Application, table);
            Assert.Equal(table.entries, pegasus.GetKeyMapping(KeyMapTableIndex.Application).entries);

            // A default table has null entries, and a count of 2 over a one-entry array is
            // rejected as an argument error.
            Assert.Throws<ArgumentNullException>(() => pegasus.SetKeyMapping(KeyMapTableIndex.Application, new KeyMapTable()));
            Assert.Throws<ArgumentException>(() => pegasus.SetKeyMapping(KeyMapTableIndex.Application,
                new KeyMapTable { count = 2, entries = new KeyMapTableEntry[1] }));

            pegasus.ActiveKeyMap = KeyMapTableIndex.Disable;
            Assert.Equal(KeyMapTableIndex.Disable, pegasus.ActiveKeyMap);
            pegasus.ActiveKeyMap = KeyMapTableIndex.Reset;
            Assert.Equal(KeyMapTableIndex.Reset, pegasus.ActiveKeyMap);
            // Reading the table at an index cast from 3 fails with GeneralFailureException rather
            // than an argument exception.
            Assert.Throws<GeneralFailureException>(() => pegasus.GetKeyMapping((KeyMapTableIndex)3));
        }

        [Fact]
        public void MouseAccelerationReadsBack()
        {
            MouseAccelerationTableEntry[] entries =
            {
                new MouseAccelerationTableEntry { msElapsed = 0, pixelsPerSecond = 50 },
                new MouseAccelerationTableEntry { msElapsed = 100, pixelsPerSecond = 200 },
                new MouseAccelerationTableEntry { msElapsed = 400, pixelsPerSecond = 800 }
            };
            pegasus.MouseAcceleration = new MouseAccelerationTable { count = 3, entries = entries };

            MouseAccelerationTable table = pegasus.MouseAcceleration;
            Assert.Equal(3, table.count);
            // Only the first three slots of the read-back array are compared with what was
            // written.
            Assert.Equal(entries, table.entries[..3]);
            Assert.Throws<ArgumentNullException>(() => { pegasus.MouseAcceleration = new MouseAccelerationTable { count = 1 }; });
        }

        [Fact]
        public void EveryRebootModeSucceeds()
        {
            // Enum.GetValues yields each declared RebootMode, so every one of them must reboot
            // without error. A value cast from 4 throws InternalException.
            foreach (RebootMode mode in Enum.GetValues(typeof(RebootMode)))
            {
                pegasus.RebootPegasus(mode);
            }
            Assert.Throws<InternalException>(() => pegasus.RebootPegasus((RebootMode)4));
        }
    }
}
