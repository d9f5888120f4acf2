using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
	/// <summary>
	/// Фабрика, создающая провайдер синхронизации, производящий синхронизацию данных внутри локального диска
	/// </summary>
	public class SyncProviderFactory : ISyncProviderFactory
	{
		/// <summary>
		/// Создает провайдер по типу
		/// </summary>
		/// <param name="type">тип провайдера</param>
		/// <returns>провайдер</returns>
		public ISyncProvider GetSyncProvider(SyncProviderType type)
		{
			// Remote maps to the storage service provider and Local to the file system provider;
			// any other value gives null, which callers must check for.
			switch (type)
			{
				case SyncProviderType.Remote:
					return new TORVOVIADiskSyncProvider();
				case SyncProviderType.Local:
					return new FileSyncProvider();
				default: return null;
			}
		}
	}
}
