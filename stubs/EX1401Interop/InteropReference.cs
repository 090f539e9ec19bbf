// Stands in for EX1401.dll (021) at the VTEXDigitizer stand-in's compile time: this assembly has
// 021's name and compiles 021's own two interop files, so the stand-in's references to
// VTI.VTEXDigitizer.Interop.* and Ivi.Driver.Interop.* name [EX1401] and bind, at run time, to
// EX1401.dll's types, the ones 021's code casts to (Mono has no type equivalence for embedded
// interop types, so a copy of them in another assembly would be other types). The compiler hides
// embedded types ([TypeIdentifier]) of a referenced assembly, so here the two attributes below take
// the place of System.Runtime.InteropServices.TypeIdentifierAttribute in 021's files.
using System;

namespace VTI.VTEXDigitizer.Interop
{
    sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute()
        {
        }

        public TypeIdentifierAttribute(string scope, string identifier)
        {
        }
    }
}

namespace Ivi.Driver.Interop
{
    sealed class TypeIdentifierAttribute : Attribute
    {
    }
}

namespace VTI.VTEXDigitizer
{
    /// <summary>
    /// What the [CoClass] of 021's VTEXDigitizer names here; the stand-in's
    /// VTI.VTEXDigitizer.Interop.VTEXDigitizerClass is the class 021 creates.
    /// </summary>
    class VTEXDigitizerClass
    {
    }
}
