/*
 * Copies mail attachments that are not yet recorded in a per-path XML log into export directories,
 * then mails an HTML summary of the run. Main checks the license, builds the Serilog logger and
 * loads the settings. The first command-line argument then chooses between reading email entries
 * from a DvApi32 archive (ExportierenTobit) and scanning a file-based mailbox directory
 * (ExportierenFile), and Archivieren runs after either one. For each configured path, the code
 * ensures the XML directory and log exist and reads the WrittenFile records. It skips names
 * already recorded, keeps only allowed extensions and picks a free target name with
 * FindSuitableFileName. It then copies the file, or unpacks a zip through HandleZipFile, and
 * appends a new record. Every step adds to static counters and HTML fragments, which Main turns
 * into the mail, so Log and the settings must be set before any export method runs.
 */
using AnhangExporter.Core;
using AnhangExporter.Core.Serialization;

using DvApi32;

using Ionic.Zip;

using License.Library;

using Microsoft.Win32;

using Serilog;
using Serilog.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using ZipFile = Ionic.Zip.ZipFile;

namespace AnhangExporter_Nacharchivierung
{
    /// <summary>
    /// All state is static and the counters are never reset, so each method called in the process
    /// adds to the same totals.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Created in Main from the registry; a null Lizenz or a wrong first feature ends the
        /// program before any work is done.
        /// </summary>
        internal static Manager _manager;

        [DllImport("urlmon.dll", CharSet = CharSet.Auto)]
        private static extern uint FindMimeFromData(
            uint pBC,
            [MarshalAs(UnmanagedType.LPStr)] string pwzUrl,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pBuffer,
            uint cbSize,
            [MarshalAs(UnmanagedType.LPStr)] string pwzMimeProposed,
            uint dwMimeFlags,
            out uint ppwzMimeOut,
            uint dwReserved);

        /// <summary>
        /// This overload gets a pointer to a native Unicode string; getMimeFromFile reads it and
        /// then frees it with FreeCoTaskMem.
        /// </summary>
        [DllImport("urlmon.dll", CharSet = CharSet.Auto)]
        private static extern uint FindMimeFromData(
            uint pBC,
            [MarshalAs(UnmanagedType.LPStr)] string pwzUrl,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pBuffer,
            uint cbSize,
            [MarshalAs(UnmanagedType.LPStr)] string pwzMimeProposed,
            uint dwMimeFlags,
            out IntPtr ppwzMimeOut,
            uint dwReserved);

        /// <summary>
        /// Assigned in Main from AnhangExporterSettings.Load before any export; every export method
        /// and Mail read it, so it is null until then.
        /// </summary>
        public static AnhangExporterSettings AnhangExporterSettings { get; set; }
        /// <summary>
        /// Set only in Tobit mode by LoginDavid; if login throws it stays null, but errorAmount is
        /// then above zero and ExportierenTobit is not called.
        /// </summary>
        public static Account TobitAccount { get; set; }
        /// <summary>
        /// Assigned first thing after the license check; Error and every export method write to it.
        /// </summary>
        public static Logger Log { get; set; }
        /// <summary>
        /// Receives plain-text copies of each message passed to Error, alongside the log.
        /// </summary>
        public static List<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// HTML fragments, each ending in "&lt;br/&gt;", that Main appends under the "Fehler" and
        /// "Erfolg" headings of the mail body.
        /// </summary>
        private static string successBody = string.Empty;
        private static string errorBody = string.Empty;

        /// <summary>
        /// Counts each single file export and each successfully moved zip as one.
        /// </summary>
        private static int rearchivedAmount = 0;
        /// <summary>
        /// Incremented on every failure; in Tobit mode a non-zero value before export stops the
        /// export from running.
        /// </summary>
        private static int errorAmount = 0;
        /// <summary>
        /// Counts attachments or zips that could not be written to the export directory.
        /// </summary>
        private static int missingAmount = 0;

        /// <summary>
        /// Erstellt eine Log Nachricht und erstellt eine eintrag in die Fehler liste für die E-Mail
        /// </summary>
        public static void Error(string error)
        {
            // Serilog reads the string as a message template, so braces in it are treated as
            // placeholders.
            Log.Error(error);
            Errors.Add(error);
        }

        /// <summary>
        /// Erstellt eine Log Nachricht und erstellt eine eintrag in die Fehler liste für die E-Mail
        /// </summary>
        public static void Error(string error, Exception errorValue)
        {
            // Binds to Serilog's generic Error<T>(template, value), so the exception fills the
            // template's placeholder. Callers write "{ex}", and only that literal text is replaced
            // by the exception message in the Errors copy.
            Log.Error(error, errorValue);
            Errors.Add(error.Replace("{ex}", errorValue.Message));
        }

        /// <summary>
        /// Liest den Mime Type einer Datei aus
        /// </summary>
        /// <exception cref="FileNotFoundException"></exception>
        public static string getMimeFromFile(string filename)
        {
            byte[] buffer;
            // Fails before opening the file, so a missing path surfaces as FileNotFoundException
            // and not as an IOException from the stream.
            if (!File.Exists(filename)) throw new FileNotFoundException(filename + " not found");

            int maxContent = 256;

            // The buffer is always 256 bytes, so a shorter file leaves the remaining bytes zero.
            buffer = new byte[maxContent];

            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                // Reads at most 256 bytes, or the whole file when it is shorter, so the read never
                // asks for more bytes than the file has.
                if (fs.Length >= maxContent)
                {
                    fs.Read(buffer, 0, maxContent);
                }
                else
                {
                    fs.Read(buffer, 0, (int)fs.Length);
                }
            }
            try
            {
                // URL and proposed MIME are null, so detection depends only on the buffer
                // contents; the full 256 bytes are passed even for short files. The returned
                // status code is not examined; only a thrown exception leads to the fallback.
                FindMimeFromData(0, null, buffer, (uint)maxContent, null, 0, out IntPtr mimeout, 0);
                // Copies the native string into a managed one before the native memory is
                // released.
                string mime = Marshal.PtrToStringUni(mimeout);
                Marshal.FreeCoTaskMem(mimeout);
                return mime;
            }
            catch (Exception)
            {
                // Returned only when marshalling or the native call throws.
                return ("unknown/unknown");
            }
        }

        /// <summary>
        /// Archiviert die gezogenen Xml einträge
        /// </summary>
        public static void Archivieren()
        {
            // Repeats, for each path, the XML directory, file and read steps of the export
            // methods.
            foreach (CheckPfad pfad in AnhangExporterSettings.Pfade)
            {
                string xmlFile = Path.Combine(AnhangExporterSettings.XmlDir, pfad.GetLogName() + ".xml");
                Log.Information("Archiviere XML Einträge für: \"" + xmlFile + "\"");
                // The XML directory is shared by all paths and is created on demand.
                if (!Directory.Exists(AnhangExporterSettings.XmlDir))
                {
                    (bool Sucess, string Message) ensureCreateDirectory = CheckPfad.EnsureCreateDirectory(AnhangExporterSettings.XmlDir);
                    if (ensureCreateDirectory.Sucess == false)
                    {
                        errorAmount++;
                        errorBody += "XML vezeichnis konnte nicht erstellt werden<br/>";
                        Error("Verzeichnis für XML Datein konnte nicht unter \"" + AnhangExporterSettings.XmlDir + "\" erstellt werden! Grund: " + ensureCreateDirectory.Message);
                        // Returns instead of continuing, so a failure here stops the check of all
                        // later paths.
                        return;
                    }
                }
                if (!File.Exists(xmlFile))
                {
                    try
                    {
                        // An empty log is written so the read below finds a file.
                        File.WriteAllText(xmlFile, "");
                    }
                    catch (Exception ex)
                    {
                        errorAmount++;
                        errorBody += "XML Datei konnte nicht erstellt werden<br/>";
                        Error("XML Datei konnte nicht unter \"" + xmlFile + "\" erstellt werden! Grund: " + ex.Message);

                        return;
                    }
                }
                // A failed read is counted and reported, and ends the method.
                var exportedFilesResult = WrittenFile.GetExported(xmlFile);
                if (!exportedFilesResult.Sucess)
                {
                    errorAmount++;
                    errorBody += "XML Datei konnte nicht gelesen werden<br/>";
                    Error("Bereits geschriebene Dateien konnte nicht aus der XML Datei unter \"" + xmlFile + "\" gelesen werden. Fehler: " + exportedFilesResult.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Nacharchivierung für Tobit Dateien
        /// </summary>
        public static void ExportierenTobit()
        {
            // Each path is handled on its own; most failures use continue, so one bad path does
            // not stop the others.
            foreach (CheckPfad pfad in AnhangExporterSettings.Pfade)
            {
                // A blank per-path export directory falls back to StandardExportPfad.
                var exportPfad = string.IsNullOrWhiteSpace(pfad.Export) ? AnhangExporterSettings.StandardExportPfad : pfad.Export;
                var importPfad = pfad.Import;
                Log.Debug($"Starte Prüfung für Import: \"{importPfad}\" und Export: \"{exportPfad}\"");

                DvApi32.Archive oArchive = null;
                try
                {
                    // The import path is the archive identifier; if it cannot be opened, the path
                    // is skipped and nothing is recorded for it.
                    oArchive = TobitAccount.GetArchive(importPfad);
                }
                catch (Exception ex)
                {
                    errorAmount++;
                    errorBody += "XML Datei konnte nicht gelesen werden<br/>";
                    Error("Das Programm konnte dass Tobit Archiv \"" + importPfad + "\" nicht laden. Prüfen Sie noch einmal ob Sie richtige Pfade angegeben haben!");
                    // Logged directly, so this detail goes to the log but not into Errors.
                    Log.Error("Detaillierte Fehlermeldung: {ex}", ex);
                    continue;
                }

                // Fetches every email entry of the archive and flattens all their attachments into
                // one list; already exported ones are filtered later through the XML log.
                var Entries = GetEmails(oArchive);
                var Attachments = Entries.SelectMany(x => x.Attachments.Cast<DvApi32.Attachment>()).ToList();

                // Same log name as Archivieren and ExportierenFile use for this path, so all three
                // read one record list.
                var xmlFile = Path.Combine(AnhangExporterSettings.XmlDir, pfad.GetLogName() + ".xml");
                if (!Directory.Exists(AnhangExporterSettings.XmlDir))
                {
                    (bool Sucess, string Message) ensureCreateDirectory = CheckPfad.EnsureCreateDirectory(AnhangExporterSettings.XmlDir);
                    if (ensureCreateDirectory.Sucess == false)
                    {
                        errorAmount++;
                        errorBody += "XML vezeichnis konnte nicht erstellt werden<br/>";
                        Error("Verzeichnis für XML Datein konnte nicht unter \"" + AnhangExporterSettings.XmlDir + "\" erstellt werden! Grund: " + ensureCreateDirectory.Message);

                        continue;
                    }
                }
                if (!File.Exists(xmlFile))
                {
                    try
                    {
                        File.WriteAllText(xmlFile, "");
                    }
                    catch (Exception ex)
                    {
                        errorAmount++;
                        errorBody += "XML Datei konnte nicht erstellt werden<br/>";
                        Error("XML Datei konnte nicht unter \"" + xmlFile + "\" erstellt werden! Grund: " + ex.Message);
                        continue;
                    }
                }
                var exportedFilesResult = WrittenFile.GetExported(xmlFile);
                if (!exportedFilesResult.Sucess)
                {
                    errorAmount++;
                    errorBody += "XML Datei konnte nicht gelesen werden<br/>";
                    Error("Bereits geschriebene Dateien konnte nicht aus der XML Datei unter \"" + xmlFile + "\" gelesen werden. Fehler: " + exportedFilesResult.Message);
                    continue;
                }
                // The record list is read once per path and is not updated while the loop below
                // appends to the file.
                var exportedFiles = exportedFilesResult.Datei;

                var count = Attachments.Count;

                Log.Information($"Es werden {count} Anhänge untersucht.");
                foreach (var attachment in Attachments)
                {
                    // The duplicate key is the file-name part of the stored _Path, compared
                    // case-sensitively with the recorded FileName; the first match supplies the
                    // date for the debug message.
                    if (exportedFiles.Where(x => x.FileName.Equals(Path.GetFileName(attachment._Path))).Any())
                    {
                        var item = exportedFiles.Where(x => x.FileName.Equals(Path.GetFileName(attachment._Path))).First();
                        Log.Debug($"Die Datei \"{attachment._Path}\" ({attachment.FileName}) wurde bereits am {item.Date.ToString("dd.MM.yyyy HH:mm:ss")} exportiert!");
                        continue;
                    }
                    // Uses the extension of the display name, with its dot, ignoring case, so
                    // ".PDF" matches a ".pdf" setting. Attachments of other types are skipped
                    // without a record and are examined again on the next run.
                    if (AnhangExporterSettings.ExportFileTypes.Where(x => x.Equals(Path.GetExtension(attachment.FileName), StringComparison.OrdinalIgnoreCase)).Any())
                    {
                        // Without OriginalNamen, the stored stem gets the display extension; for
                        // example, _Path "X.$01" with FileName "Rechnung.pdf" gives "X.pdf".
                        string outFilename = AnhangExporterSettings.OriginalNamen ? attachment.FileName : Path.GetFileNameWithoutExtension(attachment._Path) + Path.GetExtension(attachment.FileName);

                        // Picks a target that does not exist yet by adding "_1", "_2" and so on
                        // before the extension.
                        var targetResult = FindSuitableFileName(Path.Combine(exportPfad, outFilename));
                        if (!targetResult.Sucess)
                        {
                            missingAmount++;
                            errorAmount++;
                            errorBody += $"Es konnte kein passender Name für die Datei \"{attachment._Path}\" ({outFilename} )gefunden werden!" + "<br/>";
                            Error($"Es konnte kein passender Name für die Datei \"{attachment._Path}\" ({outFilename} )gefunden werden!");
                        }
                        var target = targetResult.NewPath;

                        // Trims dots and ignores case, so ".ZIP" counts as a zip; unpacking
                        // happens only when UnpackZip is on.
                        if (Path.GetExtension(attachment.FileName).Trim('.').Equals("zip", StringComparison.OrdinalIgnoreCase)
                            && AnhangExporterSettings.UnpackZip)
                        {
                            // The ref arguments are these same static fields, so HandleZipFile
                            // updates the run totals directly.
                            HandleZipFile(attachment._Path, importPfad, exportPfad, exportedFiles, pfad, xmlFile, Path.GetFileNameWithoutExtension(attachment._Path), ref missingAmount, ref errorAmount, ref errorBody, ref rearchivedAmount);
                        }
                        else
                        {
                            try
                            {
                                // CopyOut receives the export directory and only the file-name
                                // part of the chosen target.
                                attachment.CopyOut(exportPfad, Path.GetFileName(target));

                                Log.Information($"Die Datei \"{attachment._Path}\" ({outFilename}) wurde von {attachment._Path} nach {target} verschoben!");

                                // Only PDF targets are printed, and only for paths with Print set;
                                // printing uses the source _Path, not the copied file.
                                if (pfad.Print)
                                {
                                    if (Path.GetExtension(target).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                                    {
                                        FileErweiterung.DateiDrucken(pfad, attachment._Path, Log);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // No record is appended after a failed copy, so the attachment is
                                // tried again on the next run.
                                missingAmount++;
                                errorAmount++;
                                errorBody += $"Fehler beim entpacken der Zip Datei \"{attachment._Path}\" ({outFilename}) nach \"{exportPfad}\"." + "<br/>";
                                Error($"Fehler beim kopieren der Datei \"{attachment._Path}\" ({outFilename}) nach \"{exportPfad}\".");
                                Error("Detaillierte Fehlerbeschreibung: {ex}", ex);
                                continue;
                            }

                            // FileName is the key the duplicate check compares; TobitId is the
                            // stem of the stored path.
                            var writtenFile = new WrittenFile()
                            {
                                FileName = Path.GetFileName(attachment._Path),
                                From = attachment._Path,
                                To = target,
                                Date = DateTime.Now,
                                FileType = Path.GetExtension(attachment.FileName),
                                TobitId = Path.GetFileNameWithoutExtension(attachment._Path)
                            };
                            // The record is appended only after the copy succeeded. If the append
                            // fails, the file exists without a record, and the error text carries
                            // a ready XML element with an "O" round-trip date to add by hand.
                            var addResult = writtenFile.ListAppend(xmlFile);
                            if (!addResult.Sucess)
                            {
                                errorAmount++;
                                errorBody += "Fehler beim anhängen der exportierten Datei an die XML Liste (\"" + xmlFile + "\"). Grund: " + addResult.Message + "<br/>";
                                Error("Fehler beim anhängen der exportierten Datei an die XML Liste (\"" + xmlFile + "\"). Grund: " + addResult.Message);
                                Error($"Folgender Eintrag muss manuell hinzugefügt werden: <WrittenFile FileName=\"{writtenFile.FileName}\" From=\"{writtenFile.From}\" To=\"{writtenFile.To}\" Date=\"{writtenFile.Date.ToString("O")}\" FileType=\"{writtenFile.FileType}\" TobitId=\"{writtenFile.TobitId}\" />");
                                continue;
                            }
                            else
                            {
                                // Counted as rearchived only once both the copy and the record
                                // succeeded.
                                rearchivedAmount++;
                                successBody += attachment.FileName + " wurde nacharchiviert<br/>";
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Führt die Nacharchivierung für Dateibasierendes Postfach durch
        /// </summary>
        public static void ExportierenFile()
        {
            // Unlike ExportierenTobit, the XML log is prepared before the source is read.
            foreach (CheckPfad pfad in AnhangExporterSettings.Pfade)
            {
                var xmlFile = Path.Combine(AnhangExporterSettings.XmlDir, pfad.GetLogName() + ".xml");

                if (!Directory.Exists(AnhangExporterSettings.XmlDir))
                {
                    (bool Sucess, string Message) ensureCreateDirectory = CheckPfad.EnsureCreateDirectory(AnhangExporterSettings.XmlDir);
                    if (ensureCreateDirectory.Sucess == false)
                    {
                        errorAmount++;
                        errorBody += "Verzeichnis für XML Datein konnte nicht unter \"" + AnhangExporterSettings.XmlDir + "\" erstellt werden! Grund: " + ensureCreateDirectory.Message + "<br/>";
                        Error("Verzeichnis für XML Datein konnte nicht unter \"" + AnhangExporterSettings.XmlDir + "\" erstellt werden! Grund: " + ensureCreateDirectory.Message);
                        continue;
                    }
                }
                if (!File.Exists(xmlFile))
                {
                    try
                    {
                        File.WriteAllText(xmlFile, "");
                    }
                    catch (Exception ex)
                    {
                        errorAmount++;
                        errorBody += "XML Datei konnte nicht unter \"" + xmlFile + "\" erstellt werden! Grund: " + ex.Message + "<br/>";
                        Error("XML Datei konnte nicht unter \"" + xmlFile + "\" erstellt werden! Grund: " + ex.Message);
                        continue;
                    }
                }
                var exportedFilesResult = WrittenFile.GetExported(xmlFile);
                if (!exportedFilesResult.Sucess)
                {
                    errorAmount++;
                    errorBody += "XML Datei konnte nicht gelesen werden<br/>";
                    Error("Bereits geschriebene Dateien konnte nicht aus der XML Datei unter \"" + xmlFile + "\" gelesen werden. Fehler: " + exportedFilesResult.Message);
                    continue;
                }
                var exportedFiles = exportedFilesResult.Datei;

                var ImportPfad = pfad.Import;
                // Same fallback as in Tobit mode: a blank Export uses StandardExportPfad.
                var ExportPfad = string.IsNullOrWhiteSpace(pfad.Export) ? AnhangExporterSettings.StandardExportPfad : pfad.Export;

                // Lists only the top-level files of the import directory; subdirectories are not
                // searched.
                HashSet<string> ImportedFilesSet = Directory.GetFiles(ImportPfad).ToHashSet();

                Log.Debug($"Starte Prüfung für Import: \"{ImportPfad}\" und Export: \"{ExportPfad}\"");

                foreach (var file in ImportedFilesSet)
                {
                    // The stem of the data file serves as its id and selects its companion header.
                    string tobitId = Path.GetFileNameWithoutExtension(file);
                    string ext = Path.GetExtension(file);
                    string exportFile = string.Empty;
                    // Same duplicate check as in Tobit mode: the file name is compared
                    // case-sensitively with the recorded FileName.
                    if (exportedFiles.Where(x => x.FileName.Equals(Path.GetFileName(file))).Any())
                    {
                        var item = exportedFiles.Where(x => x.FileName.Equals(Path.GetFileName(file))).First();
                        Log.Debug($"Die Datei \"{file}\" ({tobitId}) wurde bereits am {item.Date.ToString("dd.MM.yyyy HH:mm:ss")} exportiert!");
                        continue;
                    }
                    // A data file is processed only when "<stem>.$00" exists next to it. The
                    // ".$00" file is itself listed and resolves to itself as its own header.
                    var headerFilePath = Path.Combine(ImportPfad, tobitId + ".$00");
                    if (File.Exists(headerFilePath))
                    {
                        var headerFile = File.ReadAllBytes(headerFilePath);
                        // The header is read as a series of zero-terminated strings; the first
                        // starts at byte 85, and each later start depends on the length of the
                        // text just decoded.
                        int pos = 0;
                        int ConstPos = 85;
                        int Length;
                        // Starts with one empty entry, so Last() still returns a string when no
                        // segment is read.
                        var HeaderStrings = new List<string>() { "" };
                        while (pos + ConstPos < headerFile.Length)
                        {
                            var AnsiList = new List<byte>();
                            var i = pos + ConstPos;
                            // Scans forward from pos + 85 until a zero byte or the end of the file.
                            for (; i < headerFile.Length && headerFile[i] != '\0'; i = i + 1)
                            {
                                AnsiList.Add(headerFile[i]);
                            }

                            // Code page 437 is only available through GetEncoding once the
                            // code-pages provider is registered.
                            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                            var headerEncoding = Encoding.GetEncoding("IBM437");

                            // Decodes the collected bytes with code page 437.
                            var text = headerEncoding.GetString(AnsiList.ToArray());
                            // Drops every character outside space through 'z', such as non-ASCII
                            // characters, '{', '|', '}' and '~'.
                            text = Regex.Replace(text, @"[^\u0020-\u007A]+", String.Empty);
                            // Also removes any run of '@' followed by '"', '*' and '/', each
                            // repeated one or more times.
                            text = Regex.Replace(text, @"[\u0040]+[\u0022]+[\u002A]+[\u002F]+", String.Empty);
                            HeaderStrings.Add(text);

                            // Next start is the zero byte's index plus 123 minus the cleaned text
                            // length. For example, with pos 0 and a 3-character text ending at
                            // index 88, pos becomes 208 and the next scan starts at 293.
                            Length = 123 - text.Length;
                            pos = i + Length;
                        }

                        // The last decoded segment is taken as the original file name; its
                        // extension drives the zip test and the default target extension.
                        var fileName = HeaderStrings.Last();
                        var fileExt = Path.GetExtension(fileName);



                        // The MIME type comes from the data file's first 256 bytes, not from any
                        // name.
                        var mime = getMimeFromFile(file);

                        // The target base name defaults to the stem; OriginalNamen uses the stem
                        // of the name read from the header.
                        string outFile = tobitId;

                        if (AnhangExporterSettings.OriginalNamen)
                        {
                            outFile = Path.GetFileNameWithoutExtension(fileName);
                        }

                        // Unpacks only when the header name ends in exactly ".zip"
                        // (case-sensitive), UnpackZip is on, and the data file has a "$" extension
                        // other than ".$00".
                        if (fileExt == ".zip" && AnhangExporterSettings.UnpackZip && ext != ".$00" && ext.Contains("$"))
                        {
                            // Passes just the file name; HandleZipFile combines it with ImportPfad
                            // and records it as FileName, which matches the duplicate key above.
                            HandleZipFile(tobitId + ext, ImportPfad,
                                ExportPfad,
                                exportedFiles, pfad,
                                xmlFile,
                            tobitId, ref missingAmount, ref errorAmount, ref errorBody, ref rearchivedAmount);
                        }
                        else
                        {
                            // Maps the detected type to a target extension; types not listed fall
                            // back to the header's extension.
                            switch (mime)
                            {
                                case "application/octet-stream":
                                    // Content detected as octet-stream gets no copy and no record,
                                    // so it is examined again on every run.
                                    continue;

                                case "text/plain":
                                    exportFile = Path.Combine(ExportPfad, outFile + ".txt");
                                    break;

                                case "image/pjpeg":
                                    exportFile = Path.Combine(ExportPfad, outFile + ".jpg");
                                    break;

                                case "image/x-png":
                                    exportFile = Path.Combine(ExportPfad, outFile + ".png");
                                    break;

                                case "application/pdf":
                                    exportFile = Path.Combine(ExportPfad, outFile + ".pdf");
                                    break;

                                default:

                                    exportFile = Path.Combine(ExportPfad, outFile + fileExt);

                                    break;
                            }

                            // Only targets whose final extension, with its dot and ignoring case,
                            // appears in ExportFileTypes are copied and recorded.
                            if (AnhangExporterSettings.ExportFileTypes.Where(x => x.Equals(Path.GetExtension(exportFile), StringComparison.OrdinalIgnoreCase)).Any())
                            {
                                // Adds a "_n" suffix if the target already exists.
                                exportFile = FindSuitableFileName(exportFile).NewPath;
                                FileErweiterung.Copy(file, exportFile);

                                var writtenFile = new WrittenFile()
                                {
                                    FileName = Path.GetFileName(file),
                                    From = file,
                                    To = exportFile,
                                    Date = DateTime.Now,
                                    FileType = Path.GetExtension(exportFile),
                                    TobitId = Path.GetFileNameWithoutExtension(file)
                                };
                                // Same record handling as in Tobit mode: an append failure is
                                // counted and reported with an element to add by hand.
                                var addResult = writtenFile.ListAppend(xmlFile);
                                if (!addResult.Sucess)
                                {
                                    errorAmount++;
                                    errorBody += "Fehler beim anhängen der exportierten Datei an die XML Liste (\"" + xmlFile + "\"). Grund: " + addResult.Message + "<br/>";
                                    Error("Fehler beim anhängen der exportierten Datei an die XML Liste (\"" + xmlFile + "\"). Grund: " + addResult.Message);
                                    Error($"Folgender Eintrag muss manuell hinzugefügt werden: <WrittenFile FileName=\"{writtenFile.FileName}\" From=\"{writtenFile.From}\" To=\"{writtenFile.To}\" Date=\"{writtenFile.Date.ToString("O")}\" FileType=\"{writtenFile.FileType}\" TobitId=\"{writtenFile.TobitId}\" />");
                                    continue;
                                }
                                else
                                {
                                    rearchivedAmount++;
                                    successBody += exportFile + " wurde nacharchiviert<br/>";
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 on every path, including license and settings failures, so the exit code does
        /// not reflect errors.
        /// </summary>
        private static int Main(string[] args)
        {
            // The registry base must be set before the Manager is constructed.
            Manager.RegistryBase = Registry.LocalMachine;
            _manager = new Manager("AnhangExporter-License", "SOFTWARE");
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // && binds before ||, so this fails when there is no license, or when the first of at
            // least one feature is not "AnhangExporter PRO"; a license with no features passes.
            if (_manager.Lizenz == null || _manager.Lizenz.Features.Count > 0 && _manager.Lizenz.Features[0].Name != "AnhangExporter PRO")
            {
                Console.WriteLine("AnhangExporter PRO Lizenz benötigt!");
                return 0;
            }

            try
            {
                // Logs at Debug and above to the console and to a daily rolling file under "logs"
                // next to the entry assembly.
                Log = new LoggerConfiguration()
                        .MinimumLevel.Debug()
                    .WriteTo.Console()
                    .WriteTo.File(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "logs", "Archivierung.log"), rollingInterval: RollingInterval.Day)

                    .CreateLogger();
            }
            catch (Exception ex)
            {
                // Without the file the log only goes to the console.
                Log = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
                // Counting this error means Tobit mode later skips the export, because it requires
                // errorAmount to be zero.
                errorAmount++;
                errorBody += "Der Logger konnte nicht erstellt werden!<br/>";
                Error("Der Logger konnte nicht erstellt werden!");
                Error("Detaillierter Fehler: {ex}", ex);
                Console.WriteLine("Der Logger konnte nicht erstellt werden!");
                Console.WriteLine($"Detaillierter Fehler: {ex}");
            }

            Log.Information("Starte  AnhangExporter Nacharchivierung");

            // Without settings there is no mail configuration, so a load failure only logs and
            // exits.
            var results = AnhangExporterSettings.Load();
            if (!results.Sucess)
            {
                errorAmount++;
                errorBody += "AnhangExporter Einstellungen können nicht geladen werden! Grund: " + results.message + "<br/>";
                Error("AnhangExporter Einstellungen können nicht geladen werden! Grund: " + results.message);

                return 0;
            }

            AnhangExporterSettings = results.Datei;

            // Only the exact, case-sensitive first argument "Tobit" selects archive mode; any
            // other or no argument runs file mode.
            string art = args.Length < 1 ? string.Empty : args[0];

            if (art == "Tobit")
            {
                try
                {
                    Log.Information("Einstellungen geladen:");
                    Log.Information("Tobit Benutzername: " + AnhangExporterSettings.Tobituser);
                    // The password itself is never logged, only whether it is present.
                    Log.Information("Tobit Passwort " + (string.IsNullOrWhiteSpace(AnhangExporterSettings.Tobitpasswort) ? "ist leer oder nicht angegeben" : "wurde gefunden"));
                    Log.Information("Tobit Server: " + AnhangExporterSettings.TobitServer);
                }
                catch (Exception ex)
                {
                    errorAmount++;
                    errorBody += $"Die konfiguration konnte nicht gelesen werden.Detaillierter Fehler: {ex}" + "<br/>";
                    Error("Die konfiguration konnte nicht gelesen werden.Detaillierter Fehler: {ex}", ex);
                }

                try
                {
                    // Exceptions from Logon land here and leave TobitAccount unset.
                    TobitAccount = LoginDavid();
                }
                catch (Exception ex)
                {
                    errorAmount++;
                    errorBody += $"Das Programm konnte sich nicht mit Tobit verbinden! Bitte prüfen Sie die eingegebenen Benutzerdaten noch einmal. {ex}" + "<br/>";
                    Error("Das Programm konnte sich nicht mit Tobit verbinden! Bitte prüfen Sie die eingegebenen Benutzerdaten noch einmal.");
                    Error("Detaillierte Fehlermeldung: {ex}", ex);
                }

                // The gate includes every error so far, including logger and configuration-logging
                // failures.
                if (errorAmount == 0)
                {
                    ExportierenTobit();
                    Archivieren();
                }
            }
            else
            {
                Console.Write("File Basiert");
                // File mode runs without checking earlier errors.
                ExportierenFile();
                Archivieren();
            }

            // E-Mail Versand
            if (errorAmount != 0 && AnhangExporterSettings.MailOnFail == 1 || AnhangExporterSettings.MailOnFail == 2)
            {
                string body = "<h1>AnhangExporter Nachprüfung abgeschlossen</h1><br/>";
                // The summary line shows the three counters accumulated by all export steps and
                // HandleZipFile.
                body += $"Anzahl nicht archivierter Anhänge: {missingAmount} | Automatisch rearchivierte: {rearchivedAmount} | Anzahl aufgetretener Fehler: {errorAmount}<br/><br/>";

                // With no configured paths, the mail says that nothing was checked.
                if (AnhangExporterSettings.Pfade.Count < 1)
                {
                    body += "<strong>Es wurden keine Pfade geprüft!</strong><br/>";
                }
                else
                {
                    foreach (CheckPfad pfad in AnhangExporterSettings.Pfade)
                    {
                        body += "Es wurde  " + pfad.Import + " geprüft.<br/>";
                    }
                }
                body += "<br/><h2>Log</h2><br/><br/>";
                // The collected error and success fragments follow under their own headings.
                body += "<br/><h2>Fehler:</h2><br/><br/>";
                body += errorBody;
                body += "<br/><h2>Erfolg:</h2><br/><br/>";
                body += successBody;
                body += "<br/>";

                if (AnhangExporterSettings.MailOnFail == 1 || AnhangExporterSettings.MailOnFail == 2)
                {
                    // Mail itself also requires SendEmails, so a mode of 1 or 2 alone does not
                    // send anything.
                    Mail("AnhangExporter Nacharchivierung", body);
                }
            }
            return 0;
        }

        private static void Mail(string betreff, string nachricht)
        {
            // Nothing is sent unless SendEmails is on and MailOnFail is 1 or 2.
            if (AnhangExporterSettings.SendEmails)
            {
                if (AnhangExporterSettings.MailOnFail == 1 || AnhangExporterSettings.MailOnFail == 2)
                {
                    try
                    {
                        using (var client = new SmtpClient(AnhangExporterSettings.MailServer, AnhangExporterSettings.MailPort))
                        {
                            // MailBenutzer serves both as the SMTP login and as the sender
                            // address.
                            client.Credentials = new NetworkCredential(AnhangExporterSettings.MailBenutzer, AnhangExporterSettings.MailPasswort);
                            client.EnableSsl = AnhangExporterSettings.UseSSL;
                            // Line breaks are turned into "<br/>" because the body is sent as
                            // HTML.
                            var Mail = new MailMessage(AnhangExporterSettings.MailBenutzer, AnhangExporterSettings.MailEmpfänger, betreff, nachricht.Replace("\r\n", "<br/>"));

                            Mail.IsBodyHtml = true;

                            client.Send(Mail);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A send failure is only logged; the counters and summary are already
                        // final.
                        Log.Error("Fehler beim sender einer Email. Fehler: {ex}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Any exception from Logon propagates to Main, which counts it and skips the export.
        /// </summary>
        public static Account LoginDavid()
        {
            //https://www.tobit.com/helpdesk/en/interfaces-exchange/david-api/
            var application = new DavidAPIClass();
            // Sets the login options before Logon is called.
            application.LoginOptions = DvLoginOptions.loShowNTAuthenticationButton;

            // The returned Account is stored in TobitAccount and is used by ExportierenTobit to
            // open the archives.
            return application.Logon(AnhangExporterSettings.TobitServer, AnhangExporterSettings.Tobituser, AnhangExporterSettings.Tobitpasswort, string.Empty, string.Empty, "AUTH");
        }

        public static List<MessageItem2> GetEmails(DateTime date, Archive oArchive)
        {
            // Limits StatusTime to the whole calendar day of date, written as M-d-yyyy, that is
            // month and day without leading zeros.
            return oArchive.GetArchiveEntries(Query: $"OnlyEMail StatusTime=\"{date:M-d-yyyy} 00:00:00 - {date:M-d-yyyy} 23:59:59\"").Cast<MessageItem2>().ToList();
        }

        public static List<MessageItem2> GetEmails(Archive oArchive)
        {
            // Without a time range the query returns every email entry of the archive.
            return oArchive.GetArchiveEntries(Query: $"OnlyEMail").Cast<MessageItem2>().ToList();
        }

        /// <summary>
        /// Findet eine Datei Bezeichnung bis es ein freier Dateinamen gefunden wurde
        /// </summary>
        /// <param name="file">Dateiname des gewünschten Dateinamens</param>
        /// <returns>Datei namen</returns>
        public static (bool Sucess, string NewPath, string Message) FindSuitableFileName(string file)
        {
            // A free path is returned unchanged with success.
            if (!File.Exists(file))
            {
                return (true, file, "Eingabe Name war noch nicht vergeben");
            }

            try
            {
                var ext = Path.GetExtension(file);
                for (int i = 1; i < int.MaxValue; i++)
                {
                    // For an existing "C:\out\a.pdf", this tries "C:\out\a_1.pdf", then "a_2.pdf"
                    // and so on, and returns the first that does not exist. With no extension,
                    // string.Replace gets an empty old value and throws, so the catch returns
                    // failure.
                    var tmpFile = file.Replace(ext, $"_{i}{ext}");
                    if (!File.Exists(tmpFile))
                    {
                        return (true, tmpFile, "Passenden Dateinamen gefunden");
                    }
                }
                // Reached only after every suffix up to int.MaxValue - 1 already exists.
                return (false, "", "Es konnte kein passender Dateiname gefunden werden");
            }
            catch (Exception ex)
            {
                return (false, "", ex.Message);
            }
        }

        /// <summary>
        /// Checks every entry's resolved path before anything is extracted, so one entry outside
        /// targetDir aborts the whole archive.
        /// </summary>
        private static void ExtractAllInside(ZipFile zipFile, string targetDir)
        {
            string root = Path.GetFullPath(targetDir);
            // The trailing separator stops a sibling such as "C:\tmp\ab" from passing the prefix
            // test for "C:\tmp\a".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            foreach (ZipEntry entry in zipFile.Entries)
            {
                // For root "C:\tmp\x\", entry "../y.txt" resolves to "C:\tmp\y.txt", which fails
                // the prefix test and throws.
                string destination = Path.GetFullPath(Path.Combine(root, entry.FileName));
                if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException($"Der Eintrag \"{entry.FileName}\" liegt außerhalb des Zielverzeichnisses.");
                }
            }
            // Extraction runs only after all entries have passed the check.
            zipFile.ExtractAll(targetDir);
        }

        /// <summary>
        /// The ref parameters receive the static counters and error body, so updates here show up
        /// in Main's summary.
        /// </summary>
        private static void HandleZipFile(string file, string import, string export, List<WrittenFile> exportedFiles, CheckPfad checkPfad, string xmlFile, string tobitId, ref int missingAmount, ref int errorAmount, ref string errorBody, ref int rearchivedAmount)
        {
            try
            {
                // Path.Combine returns file unchanged when file is already an absolute path.
                using (ZipFile zipFile = ZipFile.Read(Path.Combine(import, file)))
                {
                    // The first temporary directory serves as the zip library's working folder; a
                    // second one, created next, is the extraction target.
                    var tempResult = FileErweiterung.CreateTempDirOld();
                    if (tempResult.Sucess)
                    {
                        zipFile.TempFileFolder = tempResult.Path;
                    }

                    tempResult = FileErweiterung.CreateTempDirOld();
                    if (!tempResult.Sucess)
                    {
                        missingAmount++;
                        errorAmount++;
                        errorBody += "ZIP Datei konnte nicht entpackt werden. Es konnte kein passender Temporärer Pfad gefunden werden. Fehler: " + tempResult.Message + "<br/>";
                        Error("ZIP Datei konnte nicht entpackt werden. Es konnte kein passender Temporärer Pfad gefunden werden. Fehler: " + tempResult.Message);
                    }
                    else
                    {
                        // If any entry name already exists in the export directory, the whole zip
                        // is skipped: nothing is extracted, counted or recorded, and only the
                        // temporary directory is deleted.
                        if (!zipFile.Entries.Any((ZipEntry entry) => File.Exists(Path.Combine(export, entry.FileName))))
                        {
                            ExtractAllInside(zipFile, tempResult.Path);
                            // Printing runs on the extracted files before they are moved.
                            FileErweiterung.PrintRecursive(tempResult.Path, checkPfad, Log);
                            // Moves the extracted files to the export directory, passing
                            // ExportFileTypes along.
                            var moveResult = FileErweiterung.MoveRecursiveOld(tempResult.Path, export, AnhangExporterSettings.ExportFileTypes);
                            if (!moveResult.Sucess)
                            {
                                missingAmount++;
                                errorAmount++;
                                errorBody += "Fehler beim verschieben der Dateien: " + moveResult.Message + "<br/>";
                                Error("Fehler beim verschieben der Dateien: " + moveResult.Message);
                            }
                            else
                            {
                                // A zip counts as one rearchived item, however many entries it
                                // holds.
                                rearchivedAmount++;
                                foreach (ZipEntry entry in zipFile.Entries)
                                {
                                    if (!entry.IsDirectory)
                                    {
                                        // Folder parts of the entry name are dropped for the
                                        // recorded source and target paths.
                                        string fileName = Path.GetFileName(entry.FileName);
                                        // Each entry is logged under the zip's own name, so the
                                        // duplicate check matches the archive, not single files.
                                        var addResult = new WrittenFile()
                                        {
                                            FileName = file,
                                            From = Path.Combine(tempResult.Path, fileName),
                                            To = Path.Combine(export, fileName),
                                            Date = DateTime.Now,
                                            FileType = Path.GetExtension(entry.FileName),
                                            TobitId = Path.GetFileNameWithoutExtension(file)
                                        }.ListAppend(xmlFile);
                                        if (!addResult.Sucess)
                                        {
                                            errorAmount++;
                                            errorBody += "Fehler beim anhängen der exportierten Datei an die XML Liste (\"" + xmlFile + "\"). Grund: " + addResult.Message + "<br/>";
                                            Error("Fehler beim anhängen der exportierten Datei an die XML Liste (\"" + xmlFile + "\"). Grund: " + addResult.Message);
                                        }
                                    }
                                }
                            }
                        }

                        // The extraction directory is deleted whether or not the move succeeded.
                        Directory.Delete(tempResult.Path, recursive: true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from ExtractAllInside rejecting an entry, counts
                // the zip as missing and as an error.
                missingAmount++;
                errorAmount++;
                errorBody += $"Fehler beim entpacken der Zip Datei \"{import}\" ({tobitId}) nach \"{export}\"." + "<br/>";
                Error($"Fehler beim entpacken der Zip Datei \"{import}\" ({tobitId}) nach \"{export}\".");
                Error("Detaillierte Fehler Beschreibung: {ex}", ex);
            }
        }
    }
}
