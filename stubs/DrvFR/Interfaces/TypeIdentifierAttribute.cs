// Written for this project: stands in, inside namespace DrvFRLib and for the compile-time reference of the DrvFR
// stand-in only, for System.Runtime.InteropServices.TypeIdentifierAttribute, so that the interfaces compiled here
// are ordinary interfaces the stand-in can implement rather than embedded interop types.
namespace DrvFRLib
{
    internal class TypeIdentifierAttribute : System.Attribute
    {
        public TypeIdentifierAttribute() { }
        public TypeIdentifierAttribute(string scope, string identifier) { }
    }
}
