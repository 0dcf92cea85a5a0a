using System;
using System.Reflection;
using System.Runtime.InteropServices;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.

// Review the values of the assembly attributes

[assembly: AssemblyTitle("NBTLib")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyCompany("MellaDor")]
[assembly: AssemblyProduct("NBTLib")]
[assembly: AssemblyCopyright("Copyright © MellaDor 2014")]
[assembly: AssemblyTrademark("")]

[assembly: ComVisible(false)]

//The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("1df6506a-f32d-4abb-858c-c1d3f3bf2a83")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//

[assembly: AssemblyVersion("1.0.0.0")]
