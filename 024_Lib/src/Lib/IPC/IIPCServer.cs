/*
 * Server-side handler that takes an exchange type plus string arguments, either posting them or
 * returning a string.
 */
namespace Lib.IPC
{
    public interface IIPCServer
    {

        void ProcessPost(string exchangeType, params string[] exchangeData);

        string ProcessGet(string exchangeType, params string[] exchangeData);


    }
}
