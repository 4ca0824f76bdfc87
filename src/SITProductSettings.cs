namespace VeldaFen
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using IxleTro;

    /// <summary>
    /// Per-product settings in the registry: the MC connection and the custom fields, under
    /// SITSettings' XML report path and the product's name.
    /// </summary>
    class SITProductSettings
    {
        private const string strCustomFieldsKey = "CustomFields";
        private const string strFieldNameValue = "Name";

        private static string GetProductKeyPath(string strProductName)
        {
            return SITSettings.GetXmlReportRegistryPath() + "\\" + strProductName;
        }

        public static int SaveMCSettingsToRegistry(SITSettings.MCSettings settings, string strProductName)
        {
            string strKeyPath = GetProductKeyPath(strProductName);
            int nRet = SITRegistryFunctions.Write64BitRegKeyString(SITRegistryFunctions.HKEY_LOCAL_MACHINE, strKeyPath, "MCServerAddress", settings.GetServerAddress());
            if (nRet == SITRegistryFunctions.ERROR_SUCCESS)
            {
                nRet = SITRegistryFunctions.Write64BitRegKeyString(SITRegistryFunctions.HKEY_LOCAL_MACHINE, strKeyPath, "MCUserName", settings.strUsername);
            }
            if (nRet == SITRegistryFunctions.ERROR_SUCCESS)
            {
                nRet = SITRegistryFunctions.Write64BitRegKeyString(SITRegistryFunctions.HKEY_LOCAL_MACHINE, strKeyPath, "MCPassword", settings.strPassword, true);
            }
            return nRet;
        }

        /// <summary>
        /// The first name of the stem followed by a number (from 1) that no field of the product
        /// has.
        /// </summary>
        public static string GetNextFieldName(SITProduct product, string strStem)
        {
            for (int i = 1; ; ++i)
            {
                string strName = strStem + i;
                if (!product.SITCustomFields.Exists(field => field.strFieldName == strName))
                {
                    return strName;
                }
            }
        }

        private static string GetCustomFieldsKeyPath(SITProduct product)
        {
            return GetProductKeyPath(product.strProductName) + "\\" + strCustomFieldsKey;
        }

        /// <summary>
        /// Reads the product's fields, one sub key each (Field001, Field002, ...) holding the
        /// field's name.
        /// </summary>
        public static void LoadCustomFields(SITProduct product)
        {
            product.SITCustomFields.Clear();
            string[] fieldKeys = SITRegistryFunctions.GetSubKeys(SITRegistryFunctions.HKEY_LOCAL_MACHINE, GetCustomFieldsKeyPath(product));
            if (fieldKeys == null)
            {
                return;
            }
            Array.Sort(fieldKeys, StringComparer.Ordinal);
            foreach (string strFieldKey in fieldKeys)
            {
                SITCustomField field = new SITCustomField(product);
                field.strFieldName = SITRegistryFunctions.Read64BitRegKeyString(SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                    GetCustomFieldsKeyPath(product) + "\\" + strFieldKey, strFieldNameValue);
                product.SITCustomFields.Add(field);
            }
        }

        public static bool SaveCustomFields(SITProduct product)
        {
            string strKeyPath = GetCustomFieldsKeyPath(product);
            if (!SITRegistryFunctions.DeleteRegTree(SITRegistryFunctions.HKEY_LOCAL_MACHINE, strKeyPath))
            {
                return false;
            }
            List<string> fieldKeys = GetFieldKeyNames(product);
            for (int i = 0; i < fieldKeys.Count; ++i)
            {
                if (SITRegistryFunctions.Write64BitRegKeyString(SITRegistryFunctions.HKEY_LOCAL_MACHINE, strKeyPath + "\\" + fieldKeys[i],
                    strFieldNameValue, product.SITCustomFields[i].strFieldName) != SITRegistryFunctions.ERROR_SUCCESS)
                {
                    return false;
                }
            }
            return true;
        }

        private static List<string> GetFieldKeyNames(SITProduct product)
        {
            List<string> fieldKeys = new List<string>();
            for (int i = 0; i < product.SITCustomFields.Count; ++i)
            {
                fieldKeys.Add(String.Format("Field{0:000}", i + 1));
            }
            return fieldKeys;
        }

        /// <summary>
        /// The product's custom fields as the text of a Windows .reg file (REGEDIT version 5).
        /// </summary>
        public static string GetCustomFieldsRegFile(SITProduct product)
        {
            string strKeyPath = "HKEY_LOCAL_MACHINE\\" + GetCustomFieldsKeyPath(product);
            StringBuilder sb = new StringBuilder();
            sb.Append("Windows Registry Editor Version 5.00\r\n\r\n");
            sb.Append("[-" + strKeyPath + "]\r\n\r\n");
            sb.Append("[" + strKeyPath + "]\r\n\r\n");
            List<string> fieldKeys = GetFieldKeyNames(product);
            for (int i = 0; i < fieldKeys.Count; ++i)
            {
                string strValue = product.SITCustomFields[i].strFieldName.Replace("\\", "\\\\").Replace("\"", "\\\"");
                sb.Append("[" + strKeyPath + "\\" + fieldKeys[i] + "]\r\n");
                sb.Append("\"" + strFieldNameValue + "\"=\"" + strValue + "\"\r\n\r\n");
            }
            return sb.ToString();
        }
    }
}
