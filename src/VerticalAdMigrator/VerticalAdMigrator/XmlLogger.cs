/*
 * Writes the migration log as an indented XML document, with a Log root holding Section elements
 * and operation entries. LogXMLInitialize must run first: it replaces any existing file and opens
 * the Log element. LogXMLStartSection and LogXMLEndSection must be paired around LogXMLElement
 * calls, and LogXMLFinalize closes the root and the file. Every write is flushed at once. If
 * initialization fails, MainWriter stays null and every other call does nothing.
 */
using System.Linq;
using System.IO;
using System.Xml;

namespace VerticalAdMigrator
{
    /// <summary>
    /// Xml style Logger for the Custom Migration Tool(AM) for Verticals
    /// </summary>
    public class XmlLogger
    {
        public XmlLogger(string logFileName)
        {
            LogFile = logFileName;
        }

        /// <summary>
        /// Creates the log folder if needed and starts a fresh log file with an open Log element.
        /// </summary>
        public void LogXMLInitialize()
        {
            try
            {
                // Ensure Folder Structure
                string strPath = Path.GetDirectoryName(LogFile);

                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }

                // Any earlier log is deleted, so each run starts a new file instead of appending
                // to an old document.
                if (File.Exists(LogFile))
                {
                    File.Delete(LogFile);
                }

                // Open the file for Append
                FileStream strm = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.None);
                strm.Seek(0, SeekOrigin.End);
                // The stream is opened with FileShare.None, so no other process can open the log
                // until LogXMLFinalize closes it.
                MainWriter = new XmlTextWriter(strm, null);

                // Set Format
                MainWriter.Formatting = Formatting.Indented;

                // write out the XML document
                MainWriter.WriteStartDocument();
                MainWriter.WriteStartElement("Log");
                
                // Flush to create the file
                MainWriter.Flush();
            }
            catch
            {
                // Any failure disables logging for the rest of the run instead of throwing.
                MainWriter = null;
            }
        }


        // must be called at the end (otherwise the xml is invalid)
        public void LogXMLFinalize()
        {
            if (MainWriter != null)
            {

                MainWriter.Formatting = Formatting.Indented;
                // Closes the innermost open element, normally Log. WriteEndDocument then closes
                // any elements still left open.
                MainWriter.WriteEndElement();
                MainWriter.WriteEndDocument();
                MainWriter.Flush();
                MainWriter.Close();
                MainWriter = null;
            }
        }

        public void LogXMLStartSection(AmLogSection section)
        {
            if (MainWriter != null)
            {
                MainWriter.Formatting = Formatting.Indented;
                string sectionName = section.ToString();

                // Opens an element such as <Section Name="...">, named from the enum value's text.
                // It stays open until LogXMLEndSection.
                MainWriter.WriteStartElement("Section");

                MainWriter.WriteStartAttribute(null, "Name", null);
                MainWriter.WriteString(sectionName);
                MainWriter.WriteEndAttribute();

                MainWriter.Flush();
            }
        }

        //write the element content with attribute.
        public void LogXMLElement(AmLogOperation operation, AmLogCategory category, string message)
        {
            if (MainWriter != null)
            {
                MainWriter.Formatting = Formatting.Indented;
                string strOperation = operation.ToString();
                string strCategory = category.ToString();

                // The enum names become the element and attribute text. For example, (Folder,
                // Delete, "C:\X") writes <Folder Category="Delete">C:\X</Folder>.
                MainWriter.WriteStartElement(strOperation);

                MainWriter.WriteStartAttribute(null, "Category", null);
                MainWriter.WriteString(strCategory);
                MainWriter.WriteEndAttribute();

                MainWriter.WriteString(message);
                MainWriter.WriteEndElement();
                MainWriter.Flush();
            }
        }

        public void LogXMLEndSection()
        {
            if (MainWriter != null)
            {
                MainWriter.Formatting = Formatting.Indented;
                // Closes whichever element is innermost, so an unmatched call would close the Log
                // root instead of a section.
                MainWriter.WriteEndElement();
                MainWriter.Flush();
            }
        }

        private XmlTextWriter MainWriter
        {
            get;
            set;
        }

        private string LogFile
        {
            get;
            set;
        }
    }
}
