/*
 * Internal contract for a global context that holds the list of disk account settings.
 */
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Logic;
using Stomp;

namespace NormeVio.DomainModel.Contracts
{
    /// <summary>
    /// Глобальный контекст
    /// </summary>
    internal interface IGlobalContext
    {
        List<TORVOVIADiskAccountInfo> Accounts { get; set; }
    }
}
