namespace VeldaFen
{
    using System;
    using System.Reflection;
    using System.Runtime.Serialization;

    sealed class AllowAllAssemblyVersionsDeserializationBinder : SerializationBinder
    {
        /// <summary>
        /// Ignores the assembly named in the stream and resolves the type against the running
        /// assembly, so data saved by another version of this assembly still loads as long as the
        /// type names match.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            assemblyName = Assembly.GetExecutingAssembly().FullName;
            return Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
        }
    }
}
