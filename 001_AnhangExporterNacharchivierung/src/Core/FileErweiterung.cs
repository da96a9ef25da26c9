using Serilog;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AnhangExporter.Core
{
    /// <summary>
    /// Hilfsmethoden für Dateien und Verzeichnisse
    /// </summary>
    public static class FileErweiterung
    {
        /// <summary>
        /// Kopiert eine Datei unter ihren Export Namen und erstellt dazu das Zielverzeichnis
        /// </summary>
        public static void Copy(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
            File.Copy(source, target, true);
        }

        /// <summary>
        /// Erstellt ein neues leeres Verzeichnis im Temp Pfad
        /// </summary>
        public static (bool Sucess, string Path, string Message) CreateTempDirOld()
        {
            try
            {
                string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(path);
                return (true, path, "Temporäres Verzeichnis erstellt");
            }
            catch (Exception ex)
            {
                return (false, string.Empty, ex.Message);
            }
        }

        /// <summary>
        /// Verschiebt alle Dateien unterhalb von source mit einer der Endungen direkt nach target
        /// </summary>
        public static (bool Sucess, string Message) MoveRecursiveOld(string source, string target, List<string> exportFileTypes)
        {
            try
            {
                foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)
                    .Where(file => exportFileTypes.Any(x => x.Equals(Path.GetExtension(file), StringComparison.OrdinalIgnoreCase))))
                {
                    File.Move(file, Path.Combine(target, Path.GetFileName(file)));
                }
                return (true, "Dateien verschoben");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Druckt alle PDF Dateien unterhalb des Verzeichnisses, wenn der Pfad drucken soll
        /// </summary>
        public static void PrintRecursive(string folder, CheckPfad checkPfad, ILogger log)
        {
            if (!checkPfad.Print)
            {
                return;
            }
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Where(file => Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase)))
            {
                DateiDrucken(checkPfad, file, log);
            }
        }

        /// <summary>
        /// Druckt eine Datei über das "print" Verb der Shell mit ihrem Standardprogramm
        /// </summary>
        public static void DateiDrucken(CheckPfad checkPfad, string file, ILogger log)
        {
            try
            {
                Process.Start(new ProcessStartInfo(file) { Verb = "print", UseShellExecute = true, CreateNoWindow = true });
                log.Information($"Die Datei \"{file}\" aus \"{checkPfad.Import}\" wurde gedruckt.");
            }
            catch (Exception ex)
            {
                log.Error($"Die Datei \"{file}\" aus \"{checkPfad.Import}\" konnte nicht gedruckt werden. Grund: {ex.Message}");
            }
        }
    }
}
