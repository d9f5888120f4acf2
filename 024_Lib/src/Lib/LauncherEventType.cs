/*
 * Launcher event kinds with fixed explicit values; Undefined is zero and therefore the enum's
 * default value.
 */
namespace Lib
{
    /// <summary>
    /// Тип события лаунчера.
    /// </summary>
    public enum LauncherEventType
    {
        Undefined = 0,

        LauncherOnOpen = 1,

        LauncherOnClose = 2,

        LauncherOnMsg = 3,

        LauncherForceClose = 4,

        LauncherOnError = 5
    }
}
