/*
 * Converts erased-file records into the nested entryElement tree for one report target. The
 * records are grouped in a Hashtable whose values are lists of SITFileSubTarget, and each record
 * holds one file's operation fields and times, set by the constructor. GetTargetFromHashTable
 * makes one "subtarget" per Hashtable entry, each with a "files" list of "file" elements, and sums
 * capacities up into the subtarget and the target. Subtarget order follows Hashtable enumeration,
 * which does not follow insertion order.
 */
namespace VeldaFen
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// One erased file. Of the grouping fields, strOperationName is read only from the first record
    /// seen overall, and strOperationTarget and strOperationTargetType only from the first record
    /// of each list.
    /// </summary>
    class SITFileSubTarget
    {
        public string type;
        public string path;
        public string strOperationName;
        public string strOperationTarget;
        public string strOperationTargetType;
        public UInt64 capacity;
        public int nAlgorithm;
        public string strState;
        public string strElapedTime;
        public string strStartTime;
        public string strEndTime;
        public string strMessage;
        /// <summary>
        /// The three FILETIME values in fileInfo are written to the report only when both of their
        /// halves are non-zero.
        /// </summary>
        public SITFileInfoStruct fileInfo;

        public SITFileSubTarget(string type, string path, string strOperationName, string strOperationTarget, 
            string strOperationTargetType, UInt64 capacity, int nAlgorithm, string strState, 
            string strElapedTime, string strStartTime, string strEndTime, string strMessage,
            SITFileInfoStruct fileInfo)
        {
            this.type = type;
            this.path = path; 
            this.strOperationName = strOperationName;
            this.strOperationTarget = strOperationTarget;
            this.strOperationTargetType = strOperationTargetType;
            this.capacity = capacity;
            this.nAlgorithm = nAlgorithm;
            this.strState = strState;
            this.strMessage = strMessage;
            this.strElapedTime = strElapedTime;
            this.strStartTime = strStartTime;
            this.strEndTime = strEndTime;
            this.fileInfo = fileInfo;
        }

        /// <summary>
        /// Returns a one-element array holding the "target" element, or null for a null or empty
        /// Hashtable. Each Hashtable value must be a List&lt;SITFileSubTarget&gt;, because it is
        /// cast without a check.
        /// </summary>
        public static entryElement[] GetTargetFromHashTable(Hashtable FileSubTargetHash)
        {
            if (FileSubTargetHash == null || FileSubTargetHash.Count < 1)
            {
                return null;
            }

            entryElement[] targetElement = new entryElement[1];
            // Slot 0 holds operation_name and slot 1 the total capacity, which is set only after
            // every group has been summed.
            simpleEntryElement[] targetEntries = new simpleEntryElement[2];

            #region Target
            // Sized to the Hashtable count, so the loop below fills every slot, one per entry.
            entryElement[] subtargetEntry = new entryElement[FileSubTargetHash.Count];
            int subtargetCount = 0;
            UInt64 totalCapacity = 0;

            targetEntries[0] = new simpleEntryElement();
            targetEntries[0].name = "operation_name";

            foreach (DictionaryEntry de in FileSubTargetHash)
            {
                List<SITFileSubTarget> fileList = (List<SITFileSubTarget>)de.Value;

                #region subtarget
                subtargetEntry[subtargetCount] = new entryElement();
                subtargetEntry[subtargetCount].name = "subtarget";

                // Five fixed fields per subtarget, with amount and capacity marked as unsigned
                // integers. Capacity and state are filled after the file loop, because they depend
                // on all files of the group.
                subtargetEntry[subtargetCount].entry = new simpleEntryElement[5];
                subtargetEntry[subtargetCount].entry[0] = new simpleEntryElement();
                subtargetEntry[subtargetCount].entry[0].name = "operation_subtarget";
                subtargetEntry[subtargetCount].entry[1] = new simpleEntryElement();
                subtargetEntry[subtargetCount].entry[1].name = "operation_subtarget_type";
                subtargetEntry[subtargetCount].entry[2] = new simpleEntryElement();
                subtargetEntry[subtargetCount].entry[2].name = "operation_subtarget_amount";
                subtargetEntry[subtargetCount].entry[2].type = simpleEntryElementType.@uint;
                subtargetEntry[subtargetCount].entry[3] = new simpleEntryElement();
                subtargetEntry[subtargetCount].entry[3].name = "capacity";
                subtargetEntry[subtargetCount].entry[3].type = simpleEntryElementType.@uint;
                subtargetEntry[subtargetCount].entry[4] = new simpleEntryElement();
                subtargetEntry[subtargetCount].entry[4].name = "state";

                subtargetEntry[subtargetCount].entries = new entryElement[1];
                subtargetEntry[subtargetCount].entries[0] = new entryElement();
                subtargetEntry[subtargetCount].entries[0].name = "files";
                // The files array is sized to the list length, which later also gives
                // operation_subtarget_amount.
                subtargetEntry[subtargetCount].entries[0].entries = new entryElement[fileList.Count];

                int fileListCount = 0;
                UInt64 subtargetCapacity = 0;
                int successCount = 0;
                int failCount = 0;
                foreach (SITFileSubTarget fs in fileList)
                {
                    // Add content to Target
                    if (targetEntries[0].Value == null)
                    {
                        // Only the first record seen sets operation_name, so later records with a
                        // different name don't change it.
                        targetEntries[0].Value = fs.strOperationName;
                    }

                    // Add content to Subtarget
                    if (subtargetEntry[subtargetCount].entry[0].Value == null)
                    {
                        // The subtarget's target and type come from its first file. The amount is
                        // the list length, e.g. 2 for two files, not a count of successes.
                        subtargetEntry[subtargetCount].entry[0].Value = fs.strOperationTarget;
                        subtargetEntry[subtargetCount].entry[1].Value = fs.strOperationTargetType;
                        subtargetEntry[subtargetCount].entry[2].Value = subtargetEntry[subtargetCount].entries[0].entries.Length.ToString();
                    }

                    #region file list
                    // Add content to file list
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount] = new entryElement();
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].name = "file";
                    // Eight slots are reserved, but message and the three times are created only
                    // when present, so slots 4 to 7 can stay null.
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry = new simpleEntryElement[8];
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[0] = new simpleEntryElement();
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[0].name = "type";

                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[0].Value = fs.type;

                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[1] = new simpleEntryElement();
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[1].name = "path";
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[1].Value = fs.path;
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[2] = new simpleEntryElement();
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[2].name = "capacity";
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[2].type = simpleEntryElementType.@uint;
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[2].Value = fs.capacity.ToString();
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[3] = new simpleEntryElement();
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[3].name = "state";
                    subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[3].Value = fs.strState;

                    // A null or empty message leaves slot 4 unset.
                    if(fs.strMessage != string.Empty && fs.strMessage != null)
                    {
                        subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[4] = new simpleEntryElement();
                        subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[4].name = "message";
                        subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[4].Value = fs.strMessage;
                    }

                    // FileInfo
                    if (fs.fileInfo.ftCreationTime.dwHighDateTime != 0 && fs.fileInfo.ftCreationTime.dwLowDateTime != 0)
                    {
                        // Written only when both halves of the creation FILETIME are non-zero; a
                        // time whose high or low half is zero is treated as absent.
                        subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[5] = new simpleEntryElement();
                        subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[5].name = "creation_time";
                        DateTime dt = GarroviaXML5.FiletimeToDateTime(fs.fileInfo.ftCreationTime);
                        subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[5].Value = SITDateFunctions.GetDateTimeAsXML(dt);
                    }

                    if (fs.fileInfo.ftLastAccessTime.dwHighDateTime != 0 && fs.fileInfo.ftLastAccessTime.dwLowDateTime != 0)
                    {
                        subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[6] = new simpleEntryElement();
                        subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[6].name = "last_access_time";
                        DateTime dt = GarroviaXML5.FiletimeToDateTime(fs.fileInfo.ftLastAccessTime);
                        subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[6].Value = SITDateFunctions.GetDateTimeAsXML(dt);
                    }

                    if (fs.fileInfo.ftLastWriteTime.dwHighDateTime != 0 && fs.fileInfo.ftLastWriteTime.dwLowDateTime != 0)
                    {
                        subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[7] = new simpleEntryElement();
                        subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[7].name = "last_write_time";
                        DateTime dt = GarroviaXML5.FiletimeToDateTime(fs.fileInfo.ftLastWriteTime);
                        subtargetEntry[subtargetCount].entries[0].entries[fileListCount].entry[7].Value = SITDateFunctions.GetDateTimeAsXML(dt);
                    }

                    // Only the exact, case-sensitive state "Successful" counts as a success; any
                    // other state string counts as a failure.
                    if (fs.strState.CompareTo("Successful") == 0)
                        ++successCount;
                    else
                        ++failCount;

                    // Capacities are summed as UInt64, both for the whole target and for the
                    // current subtarget.
                    totalCapacity += fs.capacity;
                    subtargetCapacity += fs.capacity;

                    ++fileListCount;
                    #endregion
                }

                // Sum of this group's file capacities only, e.g. 2048 + 2048 gives 4096.
                subtargetEntry[subtargetCount].entry[3].Value = subtargetCapacity.ToString();

                // Group state: e.g. 1 success and 1 failure give "Completed with exceptions", 2
                // successes give "Successful", and all failures or an empty list give "Failed".
                if (successCount > 0 && failCount > 0)
                    subtargetEntry[subtargetCount].entry[4].Value = "Completed with exceptions";
                else if (successCount > 0 && failCount == 0)
                    subtargetEntry[subtargetCount].entry[4].Value = "Successful";
                else
                    subtargetEntry[subtargetCount].entry[4].Value = "Failed";


                ++subtargetCount;
                #endregion
            }

            targetEntries[1] = new simpleEntryElement();
            targetEntries[1].name = "capacity";
            targetEntries[1].type = simpleEntryElementType.@uint;
            targetEntries[1].Value = totalCapacity.ToString();

            // target content
            targetElement[0] = new entryElement();
            targetElement[0].name = "target";
            // The target carries the subtarget elements as child entries, and the operation name
            // and total capacity as its simple entries.
            targetElement[0].entries = subtargetEntry;
            targetElement[0].entry = targetEntries;

            #endregion

            return targetElement;
        }
    }
}
