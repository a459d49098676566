/*
 * Holds one key map table and moves it between an XML file and the device driver's singleton
 * interface. A table is read from XML by the public constructor, or fetched from the device's
 * currently active slot by GetCurrentKeyMap. It can then be written to the Application slot and
 * made active, written to the Reset slot, or saved back to XML. Every device call goes through
 * PegasusInterface.Instance.
 */
using System;
using System.IO;
using System.Xml.Serialization;


namespace Welmelio.Pegasus.Keypad
{
    public class KeyMapping
    {
        private KeyMapTable _keyMap;

        public KeyMapping(String filePath)
        {
            using (var fileReader = File.OpenText(filePath))
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(KeyMapTable));
                // The entries array gets whatever length the XML holds, not the fixed 40;
                // SetKeyMapping pads it before sending.
                _keyMap = (KeyMapTable)deserializer.Deserialize(fileReader);
                fileReader.Close();
            }            
        }

        public static KeyMapping GetCurrentKeyMap()
        {        
            KeyMapTableIndex activeMap = PegasusInterface.Instance.ActiveKeyMap;
            KeyMapTable rawData = PegasusInterface.Instance.GetKeyMapping(activeMap);
            return new KeyMapping(rawData);
        }


        public void UseThisMapping()
        {
            // The table is written before Application is made the active slot.
            PegasusInterface.Instance.SetKeyMapping(KeyMapTableIndex.Application, _keyMap);
            PegasusInterface.Instance.ActiveKeyMap = KeyMapTableIndex.Application;
        }
        
        public void UseThisMappingAsFactoryDefault()
        {
            // Only the stored Reset table changes; the active slot is left as it is.
            PegasusInterface.Instance.SetKeyMapping(KeyMapTableIndex.Reset, _keyMap);
        }

        public void SaveKeyMapToFile(String filePath)
        {
            using (StreamWriter fileWriter = File.CreateText(filePath))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(KeyMapTable));
                serializer.Serialize(fileWriter, _keyMap);
                fileWriter.Flush();
                fileWriter.Close();
            }
        }

        /// <summary>
        /// Wraps a table already fetched from the device, without reading any file.
        /// </summary>
        private KeyMapping(KeyMapTable rawData)
        {
            _keyMap = rawData;
        }        
    }
}
