// Stand-in for the COM interop of the eDocPrintPro printer driver, which is not on these machines.
// It holds only the members that PdfFlattening and the stand-in reader call. A printer's settings
// are one XML document per printer in a per-user folder; a page reads and writes its own element.
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace EDocPort
{
    public enum paperColor
    {
        Color,
        BlackAndWhite,
    }

    public enum savingIfFileExists
    {
        Overwrite,
    }

    public enum savingMode
    {
        PromptForOptions,
        SaveDirectly,
    }

    public enum tiffFormat
    {
        CCITT_G_4,
    }

    public enum tiffBwCompression
    {
        TRLE,
    }

    /// <summary>
    /// Raises OnEndDocPort when a printed job ends, which the printer reports by leaving a
    /// "*.end" marker file in the settings folder.
    /// </summary>
    public class PortClass
    {
        readonly FileSystemWatcher watcher;

        public event Action OnEndDocPort;

        public PortClass()
        {
            Directory.CreateDirectory(Folder);

            this.watcher = new FileSystemWatcher(Folder, "*.end");
            this.watcher.Created += (sender, e) =>
            {
                Action handler = this.OnEndDocPort;

                if (handler != null)
                {
                    handler();
                }
            };
            this.watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// The per-user folder that holds each printer's settings and the end-of-job markers.
        /// </summary>
        public static string Folder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EDocPort");
            }
        }

        public ActionPage GetActionPage(string printerName)
        {
            return new ActionPage(printerName);
        }

        public LayoutPage GetLayoutPage(string printerName)
        {
            return new LayoutPage(printerName);
        }

        public DestinationPage GetDestinationPage(string printerName)
        {
            return new DestinationPage(printerName);
        }

        public TiffPage GetTiffPage(string printerName)
        {
            return new TiffPage(printerName);
        }

        /// <summary>
        /// The printer's whole settings document, as ApplyXmlString takes it back.
        /// </summary>
        public string GetXmlString(string printerName)
        {
            return Load(printerName).ToString();
        }

        /// <summary>
        /// Replaces the settings of the printer that the document's name attribute names.
        /// </summary>
        public void ApplyXmlString(string xml)
        {
            Save(XElement.Parse(xml));
        }

        internal static XElement Load(string printerName)
        {
            string path = PathOf(printerName);

            return File.Exists(path) ? XElement.Load(path) : new XElement("printer", new XAttribute("name", printerName));
        }

        internal static void Save(XElement settings)
        {
            settings.Save(PathOf((string)settings.Attribute("name")));
        }

        /// <summary>
        /// Printer names are case-insensitive, so each printer has one file whatever the case.
        /// </summary>
        static string PathOf(string printerName)
        {
            return Path.Combine(Folder, printerName.ToLowerInvariant() + ".xml");
        }
    }

    /// <summary>
    /// A page's public properties are stored as attributes of the element named after the page.
    /// </summary>
    public abstract class SettingsPage
    {
        readonly string printerName;

        protected SettingsPage(string printerName)
        {
            this.printerName = printerName;
        }

        public void ReadSettings()
        {
            XElement page = PortClass.Load(this.printerName).Element(this.GetType().Name);

            foreach (PropertyInfo p in this.GetType().GetProperties())
            {
                XAttribute a = page == null ? null : page.Attribute(p.Name);

                if (a != null)
                {
                    p.SetValue(this, p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, a.Value) : Convert.ChangeType(a.Value, p.PropertyType));
                }
            }
        }

        public void WriteSettings()
        {
            XElement settings = PortClass.Load(this.printerName);
            XElement page = new XElement(this.GetType().Name);

            foreach (PropertyInfo p in this.GetType().GetProperties())
            {
                page.SetAttributeValue(p.Name, p.GetValue(this) ?? "");
            }

            settings.SetElementValue(page.Name, null);
            settings.Add(page);
            PortClass.Save(settings);
        }
    }

    public class ActionPage : SettingsPage
    {
        public ActionPage(string printerName) : base(printerName) { }

        public bool actionEnabled { get; set; }

        public bool fireEvents { get; set; }
    }

    public class LayoutPage : SettingsPage
    {
        public LayoutPage(string printerName) : base(printerName) { }

        public paperColor pageColor { get; set; }
    }

    public class DestinationPage : SettingsPage
    {
        public DestinationPage(string printerName) : base(printerName) { }

        public string fileName { get; set; }

        public string destinationFolder { get; set; }

        public savingIfFileExists fileExists { get; set; }

        public savingMode savingMode { get; set; }

        public int asciiOutput { get; set; }

        public string fileType { get; set; }
    }

    public class TiffPage : SettingsPage
    {
        public TiffPage(string printerName) : base(printerName) { }

        public tiffFormat imageFormat { get; set; }

        public int singlePage { get; set; }

        public tiffBwCompression bwCompression { get; set; }

        public int bwResolution { get; set; }
    }
}
