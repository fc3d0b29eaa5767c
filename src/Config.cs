using System;
using System.IO;
using System.Xml.Serialization;

namespace MultiFlightCompanion
{
    // Settings of the companion, kept as one XML file in %AppData%\MultiFlightCompanion
    public class Config
    {
        public string LicenseCode = "";
        public string CommunityPath = "";
        public string ApiToken = "";
        public bool AutoUpdate = true;
        public bool StartupConfigured;

        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MultiFlightCompanion", "config.xml"); }
        }

        public static Config Load()
        {
            try
            {
                using (FileStream fs = File.OpenRead(FilePath))
                {
                    return (Config)new XmlSerializer(typeof(Config)).Deserialize(fs);
                }
            }
            catch { return new Config(); }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (FileStream fs = File.Create(FilePath))
            {
                new XmlSerializer(typeof(Config)).Serialize(fs, this);
            }
        }
    }
}
