/*
 * Holds the list of sent-report records saved with .NET binary serialization through
 * ISerializable. SITSerializedObject stores the whole list under the key "ReportList", and each
 * SITSentReportListElement writes its fields under fixed keys, so the key names in GetObjectData
 * and in the deserializing constructors must stay the same. The password is encrypted on write and
 * decrypted on read, so it is held as plain text in memory.
 * AllowAllAssemblyVersionsDeserializationBinder lets only these types and their list load.
 */
namespace VeldaFen
{
    using System;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Permissions;
    using System.Windows.Forms;
    using System.Collections.Generic;

    [Serializable]
    class SITSerializedObject : ISerializable
    {
        private List<SITSentReportListElement> reportList;

        ///////////////////////////////////////////////////////////////////////////
        //
        // shared
        public List<SITSentReportListElement> ReportList
        {
            get { return reportList; }
            set { this.reportList = value; }
        }

        ///////////////////////////////////////////////////////////////////////////
        //
        // constructors
        public SITSerializedObject()
        {
            // A new object starts with an empty list rather than null.
            reportList = new List<SITSentReportListElement>();
        }

        // constructor used when deserializing
        public SITSerializedObject(SerializationInfo info, StreamingContext ctxt)
        {
            reportList = (List<SITSentReportListElement>)info.GetValue("ReportList", typeof(List<SITSentReportListElement>));
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("ReportList", ReportList);
        }
    }

    [Serializable]
    class SITSentReportListElement : ISerializable
    {
        public string strFilePath = "";
        public string strProductName = "";
        public string strServerAddress = "";
        public string strUser = "";
        public string strPassword = "";
        /// <summary>
        /// Not part of the duplicate check in IsDuplicate.
        /// </summary>
        public bool bDeleteFileAfterUpload;

        ///////////////////////////////////////////////////////////////////////////
        //
        // constructors
        public SITSentReportListElement()
        {
        }

        // constructor used when deserializing
        public SITSentReportListElement(SerializationInfo info, StreamingContext ctxt)
        {
            strFilePath = (string)info.GetValue("FilePath", typeof(string));
            strProductName = (string)info.GetValue("ProductName", typeof(string));
            strServerAddress = (string)info.GetValue("ServerAddress", typeof(string));
            strUser = (string)info.GetValue("User", typeof(string));
            // The stored value is the output of EncryptString, so it is decrypted before being
            // kept.
            strPassword = IxleTro.SITRegistryFunctions.DecryptString((string)info.GetValue("Password", typeof(string)));
            bDeleteFileAfterUpload = (bool)info.GetValue("DeleteFileAfterUpload", typeof(bool));
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("FilePath", strFilePath);
            info.AddValue("ProductName", strProductName);
            info.AddValue("ServerAddress", strServerAddress);
            info.AddValue("User", strUser);
            info.AddValue("Password", IxleTro.SITRegistryFunctions.EncryptString(strPassword));
            info.AddValue("DeleteFileAfterUpload", bDeleteFileAfterUpload);
        }

        /// <summary>
        /// Two records match when file path, password, product name, server address and user are
        /// all equal by ordinal comparison; bDeleteFileAfterUpload is ignored.
        /// </summary>
        public bool IsDuplicate(SITSentReportListElement element)
        {
            if (element != null)
                return element.strFilePath.Equals(strFilePath) && element.strPassword.Equals(strPassword) && element.strProductName.Equals(strProductName) &&
                    element.strServerAddress.Equals(strServerAddress) && element.strUser.Equals(strUser);

            // Reached only for a null element, which gives false, since this is never null.
            return element == this;
        }
    }
}
