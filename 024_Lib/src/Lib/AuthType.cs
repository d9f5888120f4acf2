/*
 * Authentication methods stored in a single byte: by SID, by password or by certificate.
 */
namespace Lib
{
    public enum AuthType : byte
    {
        BySid = 0,

        Password = 1,

        Certificate = 2
    }

}
