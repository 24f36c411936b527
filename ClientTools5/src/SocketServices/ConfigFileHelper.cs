/*
 * Keeps a per-user copy of the application's XML config in a ClientTools5 folder beside the system
 * temp folder, and reads and writes the appSettings "add" entries in it by key. CreateConfigFile
 * must run first: it creates the folder, copies the config found next to the given executable when
 * no copy exists yet, makes sure an appSettings element exists, and adds any missing default keys.
 * The lookup and update methods reload the file on every call, and SetValueToConfig saves it back,
 * so nothing but the two paths is held between calls.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Bradetor.Didgah.ClientTools.SocketServices
{
    public class ConfigFileHelper
    {
        /// <summary>
        /// Removes "Temp\" from the temp path so the folder sits beside it:
        /// C:\Users\X\AppData\Local\Temp\ becomes C:\Users\X\AppData\Local\ and then
        /// C:\Users\X\AppData\Local\ClientTools5. The match is case-sensitive, and a temp path
        /// without "Temp\" keeps the folder inside it.
        /// </summary>
        private static readonly string tempDirectory = Path.Combine(Path.GetTempPath().Replace("Temp\\", ""), "ClientTools5");
        private static readonly string appConfigPath = Path.Combine(tempDirectory, "ClientTools5.exe.Config");

        /// <summary>
        /// Scans the appSettings children in order and compares keys exactly and case-sensitively;
        /// each child is expected to carry a key attribute.
        /// </summary>
        public static bool ExistsKeyInConfig(string key)
        {
            var xDoc = XDocument.Load(appConfigPath);
            var root = xDoc.XPathSelectElement("//appSettings");
            foreach (var item in root.Elements())
            {
                if (item.Attribute("key").Value == key)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the value of the first matching entry; an absent key and a stored empty value
        /// both give "", so ExistsKeyInConfig is what tells them apart.
        /// </summary>
        public static string GetValueFromConfig(string key)
        {
            var xDoc = XDocument.Load(appConfigPath);
            var root = xDoc.XPathSelectElement("//appSettings");
            foreach (var item in root.Elements())
            {
                if (item.Attribute("key").Value == key)
                    return item.Attribute("value").Value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Every entry with the key is updated, so duplicate entries stay in step; the file is
        /// saved on each call.
        /// </summary>
        public static void SetValueToConfig(string key, string value)
        {
            var xDoc = XDocument.Load(appConfigPath);
            var root = xDoc.XPathSelectElement("//appSettings");
            var keyExists = false;
            foreach (var item in root.Elements())
            {
                if (item.Attribute("key").Value == key)
                {
                    item.Attribute("value").Value = value;
                    keyExists = true;
                }
            }

            if (!keyExists)
            {
                var element = new XElement("add");
                element.SetAttributeValue("key", key);
                element.SetAttributeValue("value", value);
                // AddFirst puts new keys at the top, so the defaults seeded in CreateConfigFile
                // end up in reverse order, last seeded first.
                root.AddFirst(element);
            }

            xDoc.Save(appConfigPath);
        }

        /// <summary>
        /// Only the directory of executablePath is used, to find the config file that is copied.
        /// </summary>
        public static void CreateConfigFile(string executablePath)
        {
            var directoryPath = Path.GetDirectoryName(executablePath);
            var exePath = Path.Combine(directoryPath, "ClientTools5.exe.Config");

            // Create directory of config file if not exist.
            if (!Directory.Exists(tempDirectory))
                Directory.CreateDirectory(tempDirectory);

            // An existing copy is left as it is, so user edits survive and only missing keys are
            // added below.
            if (!File.Exists(appConfigPath))
            {
                var xDoc = XDocument.Load(exePath);
                var configuration = xDoc.XPathSelectElement("//configuration");
                // The "//" path searches the whole document from its root, not only beneath the
                // configuration element.
                var appSettings = configuration.XPathSelectElement("//appSettings");

                if (appSettings == null)
                {
                    var element = new XElement("appSettings");
                    configuration.AddFirst(element);
                }
                // Saving needs the folder created above.
                xDoc.Save(appConfigPath);
            }

            // Add keys to config file if not exist.
            if (!ExistsKeyInConfig("LoggingEnabled"))
                SetValueToConfig("LoggingEnabled", "false");
            // Each check loads the file and each set loads and saves it again; values already
            // present are never overwritten, so an Image_Quality of 80 stays 80.
            if (!ExistsKeyInConfig("ConfigBasedCertificatePassword"))
                SetValueToConfig("ConfigBasedCertificatePassword", "");
            if (!ExistsKeyInConfig("ConfigBasedCertificateFileName"))
                SetValueToConfig("ConfigBasedCertificateFileName", "");
            if (!ExistsKeyInConfig("ConfigBasedCertificate"))
                SetValueToConfig("ConfigBasedCertificate", "false");
            if (!ExistsKeyInConfig("Image_Quality"))
                SetValueToConfig("Image_Quality", "100");
            if (!ExistsKeyInConfig("Scanner_SetCapabilities"))
                SetValueToConfig("Scanner_SetCapabilities", "true");
            if (!ExistsKeyInConfig("Scanner_InMemoryScan"))
                SetValueToConfig("Scanner_InMemoryScan", "true");
            if (!ExistsKeyInConfig("Scanner_UseSaraff"))
                SetValueToConfig("Scanner_UseSaraff", "false");
        }

        /// <summary>
        /// Same folder that CreateConfigFile fills.
        /// </summary>
        public static string GetTempDirectory()
        {
            return tempDirectory;
        }
    }
}
