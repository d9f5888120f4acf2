/*
 * Contract for reading disk settings, optionally without accounts, and saving them with an int
 * result.
 */
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Contracts
{
    public interface ISettingsController
    {
        /// <summary>
        /// Чтение настроек
        /// </summary>
        TORVOVIADiskSettings ReadSettings(bool readAccounts = true);

        int SaveSettings(TORVOVIADiskSettings settings);
    }
}
