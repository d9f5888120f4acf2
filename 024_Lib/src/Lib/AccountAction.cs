/*
 * Kinds of account events, numbered explicitly from 0 to 8, so reordering the members leaves every
 * value unchanged.
 */
namespace Lib
{
    /// <summary>
    /// Действие, произошедшее с учетной записью.
    /// </summary>
    public enum AccountAction
    {
        AccountCreated = 0,

        AccountLoaded = 1,

        AccountSidUpdated = 2,

        AccountOptionsUpdated = 3,

        AccountRemove = 4,

        AccountRemoveWithRestart = 5,

        GetSIDForVersion = 6,

        SyncFolderChanged = 7,

        ValidationRequired = 8
    }
}
