/*
 * Holds the program settings, which XmlSerializer reads from AnhangExporterSettings.xml by mapping
 * each public property to an element of the same name. Load never throws: a missing file, an
 * unreadable stream or malformed XML gives a false flag, a message naming the file and a null
 * settings object, so callers must check the flag first. Pfade and ExportFileTypes start as empty
 * lists, so a file without those elements still gives non-null lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace AnhangExporter.Core
{
    /// <summary>
    /// Einstellungen des AnhangExporters, gelesen aus AnhangExporterSettings.xml im Programmverzeichnis
    /// </summary>
    public class AnhangExporterSettings
    {
        public List<CheckPfad> Pfade { get; set; } = new List<CheckPfad>();
        public string XmlDir { get; set; }
        public string StandardExportPfad { get; set; }
        public List<string> ExportFileTypes { get; set; } = new List<string>();
        public bool OriginalNamen { get; set; }
        public bool UnpackZip { get; set; }

        public string Tobituser { get; set; }
        public string Tobitpasswort { get; set; }
        public string TobitServer { get; set; }

        public int MailOnFail { get; set; }
        public bool SendEmails { get; set; }
        public string MailServer { get; set; }
        public int MailPort { get; set; }
        public string MailBenutzer { get; set; }
        public string MailPasswort { get; set; }
        public bool UseSSL { get; set; }
        public string MailEmpfänger { get; set; }

        /// <summary>
        /// Lädt die Einstellungen aus der XML Datei im Programmverzeichnis
        /// </summary>
        public static (bool Sucess, string message, AnhangExporterSettings Datei) Load()
        {
            // AppContext.BaseDirectory is the program's folder, so the file is found whatever the
            // working directory is.
            string file = Path.Combine(AppContext.BaseDirectory, "AnhangExporterSettings.xml");
            try
            {
                using (var stream = File.OpenRead(file))
                {
                    return (true, "Einstellungen geladen", (AnhangExporterSettings)new XmlSerializer(typeof(AnhangExporterSettings)).Deserialize(stream));
                }
            }
            catch (Exception ex)
            {
                return (false, "Die Datei \"" + file + "\" konnte nicht gelesen werden: " + ex.Message, null);
            }
        }
    }
}
