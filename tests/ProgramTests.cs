/*
 * Tests for the archiving program: its settings file, the per-path XML logs, the report mail, the
 * Tobit export and the file export from .$00/.$01 pairs. Settings resets the static logger, error
 * list and settings on Program before each scenario, because every Program method reads them. Each
 * export path keeps an XML log of written files, which Logged reads back, and files already in it
 * are not exported again. Errors are collected in Program.Errors instead of being thrown, so the
 * tests check that list.
 */
using AnhangExporter.Core;
using AnhangExporter.Core.Serialization;
using AnhangExporter_Nacharchivierung;
using netDumbster.smtp;
using Serilog;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n%Test\n");

        private static AnhangExporterSettings Settings(params CheckPfad[] pfade)
        {
            // Replaces the static logger, clears errors from earlier tests and installs the new
            // settings as the active ones.
            Program.Log = new LoggerConfiguration().CreateLogger();
            Program.Errors.Clear();
            return Program.AnhangExporterSettings = new AnhangExporterSettings
            {
                Pfade = pfade.ToList(),
                XmlDir = Setup.NewDir(),
                ExportFileTypes = { ".pdf", ".png", ".txt", ".zip" },
                UnpackZip = true,
                Tobituser = "benutzer",
                TobitServer = "server"
            };
        }

        /// <summary>
        /// Sorts names ordinally so the comparisons do not depend on the order of the file system.
        /// </summary>
        private static string[] Names(string dir) => Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Reads the log of one path, picked by its position in Pfade, from XmlDir under its
        /// GetLogName name.
        /// </summary>
        private static WrittenFile[] Logged(AnhangExporterSettings settings, int pfad) =>
            WrittenFile.GetExported(Path.Combine(settings.XmlDir, settings.Pfade[pfad].GetLogName() + ".xml")).Datei.ToArray();

        private static void Write(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        private static byte[] Zip(string entry)
        {
            var stream = new MemoryStream();
            // The archive must be disposed before ToArray, or its entries would not yet be written
            // to the stream. leaveOpen keeps the stream usable after that.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (var entryStream = zip.CreateEntry(entry).Open())
            {
                entryStream.Write(Pdf);
            }
            return stream.ToArray();
        }

        [Fact]
        public void Main_OhneLizenz_Verweigert()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            // Main is not public, so it is called through reflection with no arguments. Its
            // console output is captured by the StringWriter.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            Assert.Equal("AnhangExporter PRO Lizenz benötigt!", output.ToString().Trim());
        }

        [Fact]
        public void Load_LiestMitgelieferteEinstellungen()
        {
            // Reads the settings file shipped with the program and expects its defaults: no paths,
            // five file types, zip unpacking on and no mails.
            var result = AnhangExporterSettings.Load();
            Assert.True(result.Sucess, result.message);
            Assert.Empty(result.Datei.Pfade);
            Assert.Equal(new[] { ".pdf", ".jpg", ".png", ".txt", ".zip" }, result.Datei.ExportFileTypes);
            Assert.True(result.Datei.UnpackZip);
            Assert.False(result.Datei.SendEmails);
        }

        [Fact]
        public void Archivieren_LegtLogJePfadAn_UndMeldetUnlesbaresLog()
        {
            // The two import paths differ only in "_" against "/". Each must still get its own log
            // file.
            var settings = Settings(new CheckPfad { Import = "/archiv/a_b" }, new CheckPfad { Import = "/archiv/a/b" });
            Program.Archivieren();
            string[] logs = Directory.GetFiles(settings.XmlDir);
            Assert.Equal(2, logs.Length);
            Assert.Empty(Program.Errors);

            // Truncates one log into invalid XML. The next run must report exactly one read error
            // instead of failing.
            File.WriteAllText(logs[1], "<WrittenFile FileName=\"12AB.$01\"");
            Program.Archivieren();
            Assert.Contains("konnte nicht aus der XML Datei", Assert.Single(Program.Errors));
        }

        [Fact]
        public void Mail_SendetBerichtAnSmtpServer()
        {
            // Local SMTP server from netDumbster on a random loopback port, which receives the
            // mail for checking.
            using var server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
            var settings = Settings();
            settings.SendEmails = true;
            settings.MailOnFail = 2;
            settings.MailServer = "127.0.0.1";
            settings.MailPort = server.Configuration.Port;
            settings.MailBenutzer = "export@firma.de";
            settings.MailEmpfänger = "admin@firma.de";

            // Mail is private and called through reflection. The CRLF in the text should reach the
            // body as <br/>.
            typeof(Program).GetMethod("Mail", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "Nacharchivierung", "Zeile 1\r\nZeile 2" });

            var mail = Assert.Single(server.ReceivedEmail);
            Assert.Equal("Nacharchivierung", mail.Subject);
            Assert.Equal("admin@firma.de", mail.ToAddresses.Single().ToString());
            Assert.Contains("Zeile 1<br/>Zeile 2", mail.MessageParts[0].BodyData);
        }

        [Fact]
        public void ExportierenTobit_ExportiertAnhängeEinmal()
        {
            string archiv = Setup.NewDir(), export = Setup.NewDir();
            Write(Path.Combine(archiv, "mail1", "A1.pdf"), Pdf);
            Write(Path.Combine(archiv, "mail1", "A2.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            Write(Path.Combine(archiv, "mail2", "A3.exe"), new byte[] { 0x4D, 0x5A });
            Write(Path.Combine(archiv, "mail2", "A4.zip"), Zip("Innen.pdf"));
            // A file with the same name already exists, so the exported copy is expected to get
            // the _1 suffix.
            File.WriteAllText(Path.Combine(export, "A1.pdf"), "schon vorhanden");
            var settings = Settings(new CheckPfad { Import = archiv, Export = export });
            // The export uses the static account, so the login must come first.
            Program.TobitAccount = Program.LoginDavid();

            Program.ExportierenTobit();
            // A1.pdf is renamed, the png is copied, the exe is left out because its type is not
            // listed, and the zip is unpacked to its inner pdf rather than copied.
            Assert.Equal(new[] { "A1.pdf", "A1_1.pdf", "A2.png", "Innen.pdf" }, Names(export));
            Assert.Equal(new[] { "A1_1.pdf", "A2.png", "Innen.pdf" }, Logged(settings, 0).Select(x => Path.GetFileName(x.To)).Order(StringComparer.Ordinal));

            // A second run finds all files in the log and writes nothing new.
            Program.ExportierenTobit();
            Assert.Equal(4, Names(export).Length);
            Assert.Equal(3, Logged(settings, 0).Length);
            Assert.Empty(Program.Errors);
        }

        [Fact]
        public void ExportierenTobit_MeldetFehlerUndVersuchtFehlendeErneut()
        {
            string archiv = Setup.NewDir(), export = Path.Combine(Setup.NewDir(), "Export");
            Write(Path.Combine(archiv, "mail1", "A1.pdf"), Pdf);
            var settings = Settings(new CheckPfad { Import = Path.Combine(archiv, "fehlt") }, new CheckPfad { Import = archiv, Export = export });
            // An empty user makes the login throw. Error formats the exception into the message
            // stored in Errors.
            settings.Tobituser = "";
            var loginError = Assert.ThrowsAny<Exception>(() => Program.LoginDavid());
            Program.Error("Anmeldung fehlgeschlagen: {ex}", loginError);
            Assert.Equal("Anmeldung fehlgeschlagen: " + loginError.Message, Assert.Single(Program.Errors));

            settings.Tobituser = "benutzer";
            Program.TobitAccount = Program.LoginDavid();
            // A missing import folder and a missing export folder are both reported, and the
            // failed copy is not logged.
            Program.ExportierenTobit();
            Assert.Contains(Program.Errors, x => x.Contains("Tobit Archiv \"" + Path.Combine(archiv, "fehlt")));
            Assert.Contains(Program.Errors, x => x.Contains("Fehler beim kopieren der Datei"));
            Assert.Empty(Logged(settings, 1));

            // Once the export folder exists, the file not yet logged is copied on the next run.
            Directory.CreateDirectory(export);
            Program.ExportierenTobit();
            Assert.Equal(new[] { "A1.pdf" }, Names(export));
            Assert.Single(Logged(settings, 1));
        }

        private static void ArchivDatei(string dir, string tobitId, string name, byte[] data)
        {
            // The header file holds the original name after 85 zero bytes, ended by a NUL. The
            // .$01 file holds the content.
            File.WriteAllBytes(Path.Combine(dir, tobitId + ".$00"), new byte[85].Concat(Encoding.ASCII.GetBytes(name + "\0")).ToArray());
            File.WriteAllBytes(Path.Combine(dir, tobitId + ".$01"), data);
        }

        [Theory]
        [InlineData(false, "12AB.pdf")]
        [InlineData(true, "Rechnung.pdf")]
        public void ExportierenFile_ExportiertNachDateityp(bool originalNamen, string pdfName)
        {
            string import = Setup.NewDir(), export = Setup.NewDir();
            ArchivDatei(import, "12AB", "Rechnung.pdf", Pdf);
            ArchivDatei(import, "12AC", "Archiv.zip", Zip("Innen.pdf"));
            ArchivDatei(import, "12AD", "Bild.gif", Encoding.ASCII.GetBytes("GIF89a"));
            var settings = Settings(new CheckPfad { Import = import, Export = export });
            settings.OriginalNamen = originalNamen;

            // The gif is skipped because its type is not listed. Only the pdf and the zip are
            // logged, under their .$01 names.
            Program.ExportierenFile();
            // Without OriginalNamen the pdf is named after its id, 12AB.pdf. With it, the pdf
            // keeps its original name, Rechnung.pdf.
            Assert.Equal(new[] { "Innen.pdf", pdfName }.Order(StringComparer.Ordinal), Names(export));
            Assert.Equal(new[] { "12AB.$01", "12AC.$01" }, Logged(settings, 0).Select(x => x.FileName).Order(StringComparer.Ordinal));
            Assert.Empty(Program.Errors);

            // A deleted export stays deleted, because the log still lists the file.
            File.Delete(Path.Combine(export, pdfName));
            Program.ExportierenFile();
            Assert.Equal(new[] { "Innen.pdf" }, Names(export));
            Assert.Equal(2, Logged(settings, 0).Length);
        }

        [Fact]
        public void ExportierenFile_ÜberstehtUnlesbaresLogUndKurzeKopfdateien()
        {
            string alt = Setup.NewDir(), import = Setup.NewDir(), export = Setup.NewDir();
            ArchivDatei(alt, "12AA", "Alt.pdf", Pdf);
            // This header has no NUL after the name, and 12AC pads its name with 150 NULs. Both
            // must yield Rechnung.pdf.
            File.WriteAllBytes(Path.Combine(import, "12AB.$00"), new byte[85].Concat(Encoding.ASCII.GetBytes("Rechnung.pdf")).ToArray());
            File.WriteAllBytes(Path.Combine(import, "12AB.$01"), Pdf);
            ArchivDatei(import, "12AC", "Rechnung.pdf" + new string('\0', 150), Pdf);
            var settings = Settings(new CheckPfad { Import = alt, Export = export }, new CheckPfad { Import = import, Export = export });
            settings.OriginalNamen = true;
            // The first path's log is made unreadable. That path is skipped with one error, while
            // the second path is still exported.
            File.WriteAllText(Path.Combine(settings.XmlDir, settings.Pfade[0].GetLogName() + ".xml"), "<WrittenFile");

            Program.ExportierenFile();
            Assert.Contains("konnte nicht aus der XML Datei", Assert.Single(Program.Errors));
            // Alt.pdf is missing because its path was skipped. Both headers gave the same name, so
            // the second file became Rechnung_1.pdf.
            Assert.Equal(new[] { "Rechnung.pdf", "Rechnung_1.pdf" }, Names(export));
        }
    }
}
