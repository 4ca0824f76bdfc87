/*
 * Keeps one shared in-memory list of sent-report elements and saves it to a binary file. The file
 * path comes from settings; when that is unset, a default under the roaming application-data
 * folder is used and written back to settings. The constructor loads the file once, and Add and
 * Remove change only memory, so SaveList must be called to keep changes. LoadList hooks assembly
 * resolution while it deserializes, so types can be found among assemblies that are already
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using VeldaFen;

namespace VeldaFen
{
    class SITSentReportList
    {
        /// <summary>
        /// Created on the first call to Instance and reused by every later call.
        /// </summary>
        private static SITSentReportList _instance;
        /// <summary>
        /// Never null once the constructor finishes, because a failed load is replaced by a new
        /// empty object.
        /// </summary>
        private SITSerializedObject objectToSerialize;
        private String strReportListPath;

        private SITSentReportList()
        {
            strReportListPath = SITSettings.GetReportIndexPath();
            // A null or empty setting falls back to the default path, which is then stored so
            // later runs reuse it.
            if(strReportListPath == null || strReportListPath.Length == 0)
            {
                strReportListPath = System.IO.Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),"Garrovia\\Garrovia XML Reports\\reportindex.dat");
                    SITSettings.SetReportIndexPath(strReportListPath);
            }

            //Possibly load the list first
            objectToSerialize = LoadList();
            // LoadList returns null on any exception, such as a missing file or unreadable data,
            // so the list starts empty.
            if(objectToSerialize == null)
            {
                objectToSerialize = new SITSerializedObject();
            }
        }

        public static SITSentReportList Instance()
        {
            if(_instance == null)
            {
                _instance = new SITSentReportList();
            }

            return _instance;
        }

        /// <summary>
        /// Returns the list count whether or not the element was added. A match found by
        /// IsDuplicate leaves the list unchanged.
        /// </summary>
        public int AddReportToList(SITSentReportListElement SentReportListElement)
        {
            int i = 0;
            for(i =0;i!=objectToSerialize.ReportList.Count;i++)
            {
                if(objectToSerialize.ReportList[i].IsDuplicate(SentReportListElement))
                {
                    return objectToSerialize.ReportList.Count;
                }
            }
            objectToSerialize.ReportList.Add(SentReportListElement);
            return objectToSerialize.ReportList.Count;
        }

        /// <summary>
        /// Removes only the first element that IsDuplicate matches. With no match, the list is
        /// unchanged and its count is returned.
        /// </summary>
        public int RemoveReportFromList(SITSentReportListElement SentReportListElement)
        {
            int i = 0;
            for(i =0;i!=objectToSerialize.ReportList.Count;i++)
            {
                if(objectToSerialize.ReportList[i].IsDuplicate(SentReportListElement))
                {
                    objectToSerialize.ReportList.RemoveAt(i);
                    return objectToSerialize.ReportList.Count;
                }
            }
            return objectToSerialize.ReportList.Count;            
        }
        
        public List<SITSentReportListElement> GetReportList()
        {
            if(objectToSerialize != null)
            {
                return objectToSerialize.ReportList;
            }
            return null;
        }
        
        /// <summary>
        /// Returns 1 on success and 0 on any exception. FileMode.Create replaces any existing file.
        /// </summary>
        public int SaveList()
        {
            Stream stream = null;
            try
            {
                //Ensure that the directory exists
                Directory.CreateDirectory(Path.GetDirectoryName(strReportListPath));
                // The directory is created first, because the folders of the default path may not
                // exist yet.
                stream = File.Open(strReportListPath, FileMode.Create, FileAccess.Write, FileShare.None);
                              
                BinaryFormatter bformatter = new BinaryFormatter();                
                bformatter.Serialize(stream, objectToSerialize);
                stream.Close();
                return 1; //Success
            }
            catch (Exception)
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return 0;
        }
        
        /// <summary>
        /// Also assigns the result to objectToSerialize, but that happens only when deserialization
        /// succeeds.
        /// </summary>
        public SITSerializedObject LoadList()
        {
            Stream stream = null;
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

                stream = File.Open(strReportListPath, FileMode.Open);
                BinaryFormatter bformatter = new BinaryFormatter();
                bformatter.Binder = new AllowAllAssemblyVersionsDeserializationBinder();
                objectToSerialize = (SITSerializedObject)bformatter.Deserialize(stream);
                stream.Close();
                return objectToSerialize;
            }
            catch (Exception)
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            finally
            {
                // A new delegate instance still unsubscribes, because delegates are equal when
                // their target and method match.
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            }
            return null;
        }

        public int GetNumberOfReportsInList()
        {
            if(objectToSerialize != null && objectToSerialize.ReportList != null)
            {
                return objectToSerialize.ReportList.Count;
            }
            return 0;
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly matchingAssembly = null;
            String name = args.Name.Split(',')[0];
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if(name == assembly.FullName.Split(',')[0])
                {
                    matchingAssembly = assembly;
                    break;
                }
            }
            return matchingAssembly;
        }
    }
}
