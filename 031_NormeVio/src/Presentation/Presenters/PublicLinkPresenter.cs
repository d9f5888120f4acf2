using NormeVio.Common;
using NormeVio.Common.Views;
using NormeVio.Presentation.Common;

namespace NormeVio.Presentation.Presenters
{
    /// <summary>
    /// Класс, управляющий отображением окна с публичной ссылкой на выбранный файл
    /// </summary>
    public class PublicLinkPresenter : BasePresenter<IPublicLink, string, bool, string>
    {
        public PublicLinkPresenter(IApplicationController controller, IPublicLink view)
            : base(controller, view)
        {
        }

        /// <summary>
        /// Отображание окна с информацией о созданной ссылке и сообщением о том, что она была скопирована в буыер. 
        /// </summary>
        public override void Run(string filename, bool isFolder, string guidAsString)
        {
            // The guid and file name are set before Show so the window opens with its contents
            // filled.
            View.SetGuid(guidAsString);
            View.SetFileName(filename, isFolder);
            View.Show();
        }
    }
}
