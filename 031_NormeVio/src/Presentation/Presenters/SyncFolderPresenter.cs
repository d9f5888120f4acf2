using NormeVio.Common;
using NormeVio.DomainModel;
using NormeVio.Presentation.Common;

namespace NormeVio.Presentation.Presenters
{
    /// <summary>
    /// Opens the sync folder of an account.
    /// </summary>
    public class SyncFolderPresenter : IPresenter<string>
    {
        private readonly ISyncFolderView _view;

        public SyncFolderPresenter(IApplicationController controller, ISyncFolderView view)
        {
            _view = view;
        }

        public void Run(string torvoviaDiskAccountID)
        {
            _view.SyncFolder = TORVOVIAPluginGlobalContext.Instance.GetAccountByTORVOVIADiskAccoutID(torvoviaDiskAccountID).SyncPath;
            _view.Show();
        }
    }
}
