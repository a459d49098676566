using System;
using System.IO;
using Welmelio.Pegasus;
using Welmelio.Pegasus.Keypad;

// Usage: Example <key map file>
// Saves the active key map to the file, then loads it back as the Application map.
string keyMapFile = Path.GetFullPath(args[0]);

using (PegasusInterface pegasus = PegasusInterface.Instance)
{
    TargetDescription descriptor = pegasus.Descriptor;
    Console.WriteLine("Driver version:          " + pegasus.DllVersion);
    Console.WriteLine("Bootloader version:      " + pegasus.BootloaderVersion);
    Console.WriteLine("Gold bootloader version: " + pegasus.GoldBootloaderVersion);
    Console.WriteLine("Firmware {0}.{1}, hardware type 0x{2:X4}, board 0x{3:X4}, serial 0x{4:X8}",
        descriptor.version.major, descriptor.version.minor, descriptor.hardwareType,
        descriptor.hardwareBoardId, descriptor.serialNumber);

    KeyMapping.GetCurrentKeyMap().SaveKeyMapToFile(keyMapFile);
    Console.WriteLine("Saved the active key map to " + keyMapFile);
    new KeyMapping(keyMapFile).UseThisMapping();
    Console.WriteLine("Active key map: " + pegasus.ActiveKeyMap);
}
