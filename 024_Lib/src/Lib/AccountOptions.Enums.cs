using Lib.Nets;
using Lib.IPC;
using Json;
using Lib;

namespace Lib
{
    /// <summary>
    /// Response status codes for AddOrUpdateAccountOptions method.
    /// </summary>
    public enum AddAccountResults
    {
        /// <summary>
        /// Values of account are updated.
        /// </summary>
        Updated = 0,
        /// <summary>
        /// New account has been added.
        /// </summary>
        Added = 1,
        /// <summary>
        /// Account is added but op.webAuthTime > behaviour.token_lifetime was detected.
        /// </summary>
        AddedWithReauthProblem = 2,
        /// <summary>
        /// Nothing done with account.
        /// </summary>
        Nothing = 3,
        /// <summary>
        /// Account is added but business logic returned 500 exception. user was banned.
        /// </summary>
        AddedButUserBanned = 4,
        /// <summary>
        /// Account is added but business logic returned 500 exception. Access was denied by IP.
        /// </summary>
        AddedButAccessDeniedByIP = 5,
        /// <summary>
        /// Account is not added: its fields could not be obtained, so it was removed from the list.
        /// </summary>
        Invalid = 6,
    }
}
