/*
 * Records the exported files of one path in a text file of WrittenFile elements, one per line,
 * with no root element, so adding an entry is a plain append. ListAppend serializes one entry as a
 * bare line. GetExported wraps the whole text in a WrittenFiles root to form one document and
 * reads it back as a list, whose items use the default WrittenFile element name. Both methods
 * report failure in the tuple instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace AnhangExporter.Core.Serialization
{
    /// <summary>
    /// Eine exportierte Datei. Die XML Datei eines Pfades ist eine Folge von &lt;WrittenFile ... /&gt; Zeilen ohne Wurzelelement.
    /// </summary>
    public class WrittenFile
    {
        [XmlAttribute] public string FileName { get; set; }
        [XmlAttribute] public string From { get; set; }
        [XmlAttribute] public string To { get; set; }
        [XmlAttribute] public DateTime Date { get; set; }
        [XmlAttribute] public string FileType { get; set; }
        [XmlAttribute] public string TobitId { get; set; }

        /// <summary>
        /// Hängt diesen Eintrag als eine Zeile an die XML Datei an
        /// </summary>
        public (bool Sucess, string Message) ListAppend(string xmlFile)
        {
            try
            {
                var line = new StringWriter();
                using (var writer = XmlWriter.Create(line, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    // The empty namespace list stops XmlSerializer from adding xmlns:xsi and
                    // xmlns:xsd attributes, so each line stays a bare element.
                    new XmlSerializer(typeof(WrittenFile)).Serialize(writer, this, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
                }
                File.AppendAllText(xmlFile, line + Environment.NewLine);
                return (true, "Eintrag angehängt");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Liest alle Einträge der XML Datei
        /// </summary>
        public static (bool Sucess, string Message, List<WrittenFile> Datei) GetExported(string xmlFile)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(List<WrittenFile>), new XmlRootAttribute("WrittenFiles"));
                // An empty file becomes an empty root and gives an empty list.
                using (var reader = new StringReader("<WrittenFiles>" + File.ReadAllText(xmlFile) + "</WrittenFiles>"))
                {
                    return (true, "Einträge gelesen", (List<WrittenFile>)serializer.Deserialize(reader));
                }
            }
            catch (Exception ex)
            {
                // XmlSerializer wraps parse errors in an InvalidOperationException whose
                // InnerException holds the detail, so both messages are joined.
                return (false, ex.Message + " " + ex.InnerException?.Message, null);
            }
        }
    }
}
