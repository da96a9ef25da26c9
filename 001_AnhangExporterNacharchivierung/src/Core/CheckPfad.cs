using System;
using System.IO;
using System.Text;

namespace AnhangExporter.Core
{
    /// <summary>
    /// Ein zu prüfender Import Pfad mit seinem Export Pfad
    /// </summary>
    public class CheckPfad
    {
        public string Import { get; set; }
        public string Export { get; set; }
        public bool Print { get; set; }

        /// <summary>
        /// Name der XML Datei dieses Pfades: Buchstaben und Ziffern bleiben, jedes andere Zeichen wird zu "_" und seinem Hex Code,
        /// so teilen sich zwei Import Pfade nie eine Datei
        /// </summary>
        public string GetLogName()
        {
            var name = new StringBuilder();
            foreach (char c in Import ?? string.Empty)
            {
                name.Append(char.IsAsciiLetterOrDigit(c) ? c.ToString() : "_" + ((int)c).ToString("X4"));
            }
            return name.ToString();
        }

        /// <summary>
        /// Erstellt das Verzeichnis, falls es noch nicht existiert
        /// </summary>
        public static (bool Sucess, string Message) EnsureCreateDirectory(string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                return (true, "Verzeichnis vorhanden");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
