using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace AirScreenPCServer
{
    /// <summary>
    /// Access to the configuration file, the registry, processes and sockets. The configuration is
    /// one XML file with one element per setting under the root.
    /// </summary>
    static class NativeHelper
    {
        public static string configureFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AirScreenPCServer", "AirScreenPCServer.xml");

        public static string registryKeyName = @"Software\AirScreenPCServer";

        public static bool CheckProcessAlive(string name)
        {
            return Process.GetProcessesByName(name).Length > 0;
        }

        private static XDocument LoadConfigure()
        {
            if (File.Exists(configureFile))
            {
                return XDocument.Load(configureFile);
            }
            return new XDocument(new XElement("AirScreenPCServer"));
        }

        private static XElement ConfigureElement(XDocument doc, string name)
        {
            XElement element = doc.Root.Element(name);
            if (element == null)
            {
                element = new XElement(name);
                doc.Root.Add(element);
            }
            return element;
        }

        private static void SaveConfigure(XDocument doc)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(configureFile));
            doc.Save(configureFile);
        }

        public static void WriteConfigureXML(string name, string value)
        {
            XDocument doc = LoadConfigure();
            ConfigureElement(doc, name).Value = value;
            SaveConfigure(doc);
        }

        public static void WriteConfigureXMLAttribute(string element, string attribute, string value)
        {
            XDocument doc = LoadConfigure();
            ConfigureElement(doc, element).SetAttributeValue(attribute, value);
            SaveConfigure(doc);
        }

        /// <summary>
        /// Returns "" for a setting that was never written.
        /// </summary>
        public static string ReadConfigureXML(string name)
        {
            XElement element = LoadConfigure().Root.Element(name);
            return element == null ? "" : element.Value;
        }

        public static string ReadConfigureXMLAttribute(string element, string attribute)
        {
            XElement e = LoadConfigure().Root.Element(element);
            XAttribute a = e == null ? null : e.Attribute(attribute);
            return a == null ? "" : a.Value;
        }

        public static void WriteRegistry(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryKeyName))
            {
                key.SetValue(name, value);
            }
        }

        public static string ReadRegistry(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryKeyName))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? "" : value.ToString();
            }
        }

        /// <summary>
        /// Returns the first product key in the text, five groups of five letters or digits joined by
        /// '-', upper-cased; "" when the text holds none.
        /// </summary>
        public static string MatchLicenseKey(string text)
        {
            Match match = Regex.Match(text, @"\b[A-Za-z0-9]{5}(-[A-Za-z0-9]{5}){4}\b");
            return match.Success ? match.Value.ToUpperInvariant() : "";
        }

        public static bool SocketConnected(Socket s)
        {
            try
            {
                return !(s.Poll(1000, SelectMode.SelectRead) && s.Available == 0);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
