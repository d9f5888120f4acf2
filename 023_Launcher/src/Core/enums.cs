/*
 * Defines how an extension runs, which threading model it uses, and whether it is required.
 */
namespace Launcher.Core
{
    public enum ExtensionExecuteMode
    {
        MultiInstanceModule,
        SingleInstanceModule,
        Service
    }

    public enum ExtensionThreadingMode
    {
        SingleThread,
        MultiThread
    }

    public enum ExtensionMandatoryType
    {
        Mandatory,
        Optional
    }
}
