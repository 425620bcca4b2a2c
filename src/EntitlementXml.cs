using System;
using System.IO;
using System.Xml;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using HP.SupportFramework.Common.Utilities;


namespace BRIVAZA
{
    /// <summary>
    /// The Class defines the EntitlementXml object.
    /// </summary>
    internal class EntitlementXml
    {
        static string fileFullName;

        static EntitlementXml()
        {
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            #region
            try
            {
                // The Resources folder, and the Warranty folder that the file below lives in.
                Directory.CreateDirectory(folderPath + "\\MellaDor\\HP Support Framework\\Resources");
                Directory.CreateDirectory(folderPath + "\\MellaDor\\HP Support Framework\\Warranty");
            }
            catch
            {
            }
            #endregion

            fileFullName = folderPath + "\\MellaDor\\HP Support Framework\\Warranty\\Entitlement.xml";
        }

        /// <summary>
        /// This method is used to grant the Users group full control of the file.
        /// </summary>
        /// <param name="fileFullName">full file path.</param>
        internal void AddFileSecurity(string fileFullName)
        {
            FileInfo fInfo = new FileInfo(fileFullName);

            // Create file access rules.
            // SID for "users"
            var sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

            FileSecurity fs = fInfo.GetAccessControl();
            // This adds an Allow rule to the existing ACL; calling it more than once does not
            // remove earlier rules.
            fs.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));

            // Update file with new access rules.
            fInfo.SetAccessControl(fs);
        }

        /// <summary>
        /// This method is used to create Entitlement.xml.
        /// </summary>
        public void CreateFile()
        {
            try
            {
                if (File.Exists(fileFullName))
                {
                    // Deleting first means any existing end dates are discarded; every create
                    // starts from empty nodes.
                    File.Delete(fileFullName);
                }

                #region
                string text =  "<EsReply><CombinedUnitEntitlement>"+Environment.NewLine+
                               "<OverallWarrantyEndDate></OverallWarrantyEndDate>" + Environment.NewLine +
                               "<OverallContractEndDate></OverallContractEndDate>" + Environment.NewLine +
                               "</CombinedUnitEntitlement></EsReply>";
               
                #endregion
                
                // Encoding.UTF8 writes a byte order mark at the start of the file.
                File.WriteAllText(fileFullName, text, Encoding.UTF8);
                AddFileSecurity(fileFullName);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(e.Message);
                }
            }
        } 

        /// <summary>
        /// Sets the text of the given node in Entitlement.xml.
        /// </summary>
        public void UpdateFile(String nodeName, String value)
        {
            try
            {
                var xmlDocument = new XmlDocument();
                // With a null resolver, no external DTDs or entities are fetched while loading.
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(fileFullName);
                // nodeName is an XPath relative to EsReply, for example
                // "CombinedUnitEntitlement/OverallWarrantyEndDate". If nothing matches, a
                // NullReferenceException is thrown and only logged.
                xmlDocument.DocumentElement.SelectSingleNode(nodeName).InnerText = value;
                xmlDocument.Save(fileFullName);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(e.Message);
                }
            }
        }
    }
}
