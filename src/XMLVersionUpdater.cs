/*
 * Replaces the text of the node an XPath selects in an XML file and returns the old text, after
 * copying the file to the temp folder; with rollback set it instead copies that temp copy back.
 * filePath is joined by plain concatenation, so it must end with a separator, and a missing node
 * throws NullReferenceException.
 */
using System.IO;
using System.Xml;

namespace TechToolCustomActions
{
  class XMLVersionUpdater
  {
    public static string UpdateVersion(string filePath, string fileName, string xpath, string version, bool rollback)
    {
      var tempPath = Path.GetTempPath();

      if (rollback)
      {
        File.Copy(tempPath + fileName, filePath + fileName, true);
        return "Did a rollback.";
      }

      // Create backup copy to temp folder.
      File.Copy(filePath + fileName, tempPath + fileName, true);

      using var reader = new XmlTextReader(filePath + fileName);
      // A null XmlResolver stops the reader resolving external resources such as DTDs.
      reader.XmlResolver = null;

      var xmlEditor = new XmlDocument();
      xmlEditor.Load(reader);
      reader.Close();

      var root = xmlEditor.DocumentElement;
      var oldVersion = root.SelectSingleNode(xpath).InnerText;

      root.SelectSingleNode(xpath).InnerText = version;
      xmlEditor.Save(filePath + fileName);

      return oldVersion;

    }
  }
}
