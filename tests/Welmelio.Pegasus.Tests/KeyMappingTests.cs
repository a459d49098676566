/*
 * Checks the file round trip of KeyMapping against the device. The active table is saved to a file
 * and loaded back. It is then written either as the Application table, which also becomes active,
 * or as the Reset table, which leaves the active map unchanged. Loading throws
 * InvalidOperationException for a file with other content and FileNotFoundException for a missing
 * file.
 */
using System;
using System.IO;
using Welmelio.Pegasus.Keypad;
using Xunit;

// Every test that uses the driver shares its one instance and one device.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welmelio.Pegasus.Tests
{
    public class KeyMappingTests
    {
        [Fact]
        public void LoadingAMissingOrForeignFileThrows()
        {
            string path = Path.GetTempFileName();
            // The content is valid XML, but it is a TargetDescription rather than a saved key map,
            // so the constructor rejects it.
            File.WriteAllText(path, "<TargetDescription><hardwareType>1</hardwareType></TargetDescription>");
            Assert.Throws<InvalidOperationException>(() => new KeyMapping(path));
            // Deleting the temporary file leaves the same path missing for the second check.
            File.Delete(path);
            Assert.Throws<FileNotFoundException>(() => new KeyMapping(path));
        }

        [Fact]
        public void SavedKeyMapBecomesTheApplicationOrResetTable()
        {
            PegasusInterface pegasus = PegasusInterface.Instance;
            KeyMapTable table = PegasusInterfaceTests.Table(
                new KeyMapTableEntry { op30Key = Op30KeyCode.Chart, op30KeyMapType = KeyMapType.Keyboard,
                                       asKeyModifier = KeyboardModifiers.LeftShift | KeyboardModifiers.RightAlt, asKey = HidKeyCode.F5 },
                new KeyMapTableEntry { op30Key = Op30KeyCode.CursorUpLeft, op30KeyTimeout = 250,
                                       op30KeyMapType = KeyMapType.MousePointer, asMouseSpeedX = -3, asMouseSpeedY = 4 });
            // The test table goes into the Disable slot, which is then made active, while
            // Application and Reset are cleared. The later equality checks can therefore only pass
            // if the loaded file was really written into those slots.
            pegasus.SetKeyMapping(KeyMapTableIndex.Disable, table);
            pegasus.SetKeyMapping(KeyMapTableIndex.Application, PegasusInterfaceTests.Table());
            pegasus.SetKeyMapping(KeyMapTableIndex.Reset, PegasusInterfaceTests.Table());
            pegasus.ActiveKeyMap = KeyMapTableIndex.Disable;
            string path = Path.GetTempFileName();

            // GetCurrentKeyMap reads the active Disable table, and UseThisMapping writes it as the
            // Application table and switches the active map to Application.
            KeyMapping.GetCurrentKeyMap().SaveKeyMapToFile(path);
            new KeyMapping(path).UseThisMapping();
            Assert.Equal(table.entries, pegasus.GetKeyMapping(KeyMapTableIndex.Application).entries);
            Assert.Equal(KeyMapTableIndex.Application, pegasus.ActiveKeyMap);

            // This writes only the Reset table, so the active map stays Application from the step
            // before.
            new KeyMapping(path).UseThisMappingAsFactoryDefault();
            Assert.Equal(table.entries, pegasus.GetKeyMapping(KeyMapTableIndex.Reset).entries);
            Assert.Equal(KeyMapTableIndex.Application, pegasus.ActiveKeyMap);
            File.Delete(path);
        }
    }
}
