/*
 * The settings XML beside the program (settings.xml in the startup folder). Under its root it
 * holds TestConfig's test selection (testSelected, one element per step of each mode) and the
 * view models' own options. Load reads TestConfig's part of the current mode first and then the
 * view model's, also when no file exists yet, so the MP check boxes start from TestConfig's
 * selection. Save writes both into the file, keeping the other mode's entries.
 */
using System;
using System.IO;
using System.Xml;
using Torlanex.TestCore;
using Torlanex.Warpper;

namespace Torlanex.TestView
{
    public static class SettingsFile
    {
        public static string DefaultPath => Path.Combine(Singleton<TestConfig>.Instance.StartupPath, "settings.xml");

        public static void Load(string path, Action<XmlNode> loadViewModel)
        {
            XmlNode root = Open(path);
            Singleton<TestConfig>.Instance.ProcessLoadConfig(root, Dispatcher.TestType);
            loadViewModel(root);
        }

        public static void Save(string path, Action<XmlNode> saveViewModel)
        {
            XmlNode root = Open(path);
            Singleton<TestConfig>.Instance.ProcessSaveConfig(root, Dispatcher.TestType);
            saveViewModel(root);
            root.OwnerDocument.Save(path);
        }

        private static XmlNode Open(string path)
        {
            var document = new XmlDocument();
            if (File.Exists(path))
            {
                document.Load(path);
            }
            else
            {
                document.AppendChild(document.CreateElement("settings")).AppendChild(document.CreateElement("testSelected"));
            }
            return document.DocumentElement;
        }
    }
}
