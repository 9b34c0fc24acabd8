using System;

namespace NationalInstruments.Internal
{
    ///<summary>
    /// Contains informaiton about versioning and other assembly specific information.
    ///</summary>
    internal class NIAssemblyInfo
    {
        /// <summary>Assembly version information</summary>
        public const string Version = "18.5.0.0";// does not handle the string "pre" for a prerelease, must be four numeric values
        /// <summary>readable file version (Prepend "pre" if it is a pre-release. This is just a different version of AssemblyInfo's Version)</summary>
        public const string ReadableFileVersion = "18.5.0f6088";
        /// <summary>File version (for win32 version resource) -- must be 4 numeric values. This is ignored for .NET assemblies as .NET uses the AssemblyInfo's AssemblyVersion attribute, not this version.</summary>
        public const string FileVersion = "18.5.0.55240";
    }
}
