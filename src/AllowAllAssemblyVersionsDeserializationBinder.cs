namespace VeldaFen
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.Serialization;

    sealed class AllowAllAssemblyVersionsDeserializationBinder : SerializationBinder
    {
        /// <summary>
        /// Ignores the assembly named in the stream and resolves the type against the running
        /// assembly, so data saved by another version of this assembly still loads as long as the
        /// type names match. Only the types of the sent-report list are bound; any other is refused.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            assemblyName = Assembly.GetExecutingAssembly().FullName;
            Type type = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
            if (type == typeof(SITSerializedObject) || type == typeof(SITSentReportListElement))
                return type;
            if (typeName.Split(',')[0] == typeof(List<SITSentReportListElement>).FullName.Split(',')[0])
                return typeof(List<SITSentReportListElement>);
            throw new SerializationException("The report list may not hold the type " + typeName);
        }
    }
}
