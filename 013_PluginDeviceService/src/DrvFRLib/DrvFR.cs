namespace DrvFRLib
{
    // The earlier interface versions of the Shtrikh-M driver (DrvFR), bases of IDrvFR47 and
    // IDrvFR48; every member this program calls is declared on IDrvFR47 itself.
    public interface IDrvFR { }
    public interface IDrvFR2 { }
    public interface IDrvFR3 { }
    public interface IDrvFR4 { }
    public interface IDrvFR6 { }
    public interface IDrvFR7 { }
    public interface IDrvFR8 { }
    public interface IDrvFR9 { }
    public interface IDrvFR10 { }
    public interface IDrvFR11 { }
    public interface IDrvFR12 { }
    public interface IDrvFR13 { }
    public interface IDrvFR14 { }
    public interface IDrvFR44 { }
    public interface IDrvFR45 { }
    public interface IDrvFR46 { }

    /// <summary>
    /// The driver's object (coclass DrvFR, CLSID E187099F-8C5C-4723-8866-D8DBB6353ADE) as
    /// Shtrikh casts it: a driver of version 4.6 or later, that is one with IDrvFR47.
    /// </summary>
    public interface DrvFR : IDrvFR47 { }
}
