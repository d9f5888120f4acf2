/*
 * Drives a setup wizard whose pages are described by PageParams entries built on the first Run
 * call. Starting at Welcome yields three pages ending in SynchronizedFolder, while any other start
 * yields a single final page. Run records the shown page, and the Next and Back handlers move
 * between pages by calling Run again with another page type. Depending on the start page, it
 * creates a SettingsPresenter, a CustomSyncFolderPresenter or both over the same view, and on the
 * last page Next applies their changes before closing.
 */
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.Common.Views;
using NormeVio.Presentation.Common;

namespace NormeVio.Presentation.Presenters
{
    public class WizardHostPresenter : BasePresenter<IWizardHost, int, TORVOVIADiskAccountInfo>
    {
        /// <summary>
        /// The pages a wizard opened from the launcher starts on; equal to their PageType values.
        /// </summary>
        public enum StartedWizardMsg
        {
            ChangeSyncPath = (int)PageType.SetDownloadDir,
            CustomSyncPath = (int)PageType.SynchronizedFolder
        }

        private const string NEXT_BUTTON_LABEL = "Далее";
        private const string SAVE_BUTTON_LABEL = "Сохранить";

        private const int DEFAULT_WIDTH = 520;
        private const int DEFAULT_WELCOME_HEIGHT = 310;
        private const int DEFAULT_HEIGHT_OTHER = 573;
             
        /// <summary>
        /// Page shown by the latest Run call; both navigation handlers read it, so Run must have
        /// been called before either handler fires.
        /// </summary>
        private PageType prevSelectedPageType;

        private TORVOVIADiskAccountInfo _account;
        private SettingsPresenter settingsPresenter;
        private CustomSyncFolderPresenter customSyncFolderPresenter;
        Dictionary<PageType, PageParams> listPage = new Dictionary<PageType, PageParams>();
        
        /// <summary>
        /// Set on the first Run; later calls reuse the page list and presenters and only change
        /// which page is shown.
        /// </summary>
        private bool Init = false;

        public WizardHostPresenter(IApplicationController controller, IWizardHost view)
            :base(controller, view)
        {
            View.NextClick += new ActionDelegate(View_NextClick);
            View.BackClick += new ActionDelegate(View_BackClick);
            View.CloseClick += new ActionDelegate(View_Close);
        }


        private void View_Close()
        {
            // If the wizard was opened for the first-time setup and is closed before finishing,
            // disconnect the account
            if (settingsPresenter != null && listPage.Count > 1)
                settingsPresenter.DisconnectFromTORVOVIADiskButtonClick();
        }

        private void View_BackClick()
        {
            // Goes to the page type whose numeric value is one less than the current page, so the
            // Welcome flow's page types must be numbered consecutively.
            Run( (int)prevSelectedPageType - 1, _account);
        }

        private void View_NextClick() 
        {
            
            if (listPage[prevSelectedPageType].IsLastPage)
            {
                bool canClose = true;
                
                // Folder choices are handed to the folder presenter before the download folder is
                // checked, so they are passed on even when the window then stays open.
                if (customSyncFolderPresenter != null)
                    customSyncFolderPresenter.UpdateClick(View.UnSyncFolders, View.SyncFolders);

                if (settingsPresenter != null)
                    if (settingsPresenter.IsFolderOk()) settingsPresenter.ResumeAccountSync(true, true);
                    else
                    {
                        // An invalid download folder keeps the wizard open on its last page.
                        canClose = false;
                    }

                if (canClose)
                {
                    View.Close();
                }
            }
            else
            {
                if (prevSelectedPageType == PageType.Welcome)
                {
                    Run( (int)PageType.SetDownloadDir, _account);
                }
                else if (prevSelectedPageType == PageType.SetDownloadDir)
                {
                    // Leaving SetDownloadDir requires a valid folder. Sync is resumed here with
                    // false as the first argument and with true on the final Save, and an invalid
                    // folder leaves the page unchanged.
                    if (settingsPresenter.IsFolderOk())
                    {
                        settingsPresenter.ResumeAccountSync(false, true);
                        Run( (int)PageType.SynchronizedFolder, _account);
                    }
                }
            }

        }

        public override void Run(int typeID, TORVOVIADiskAccountInfo account)
        {
            _account = account;
            
            if (Init == false)
            {
                Init = true;
                //Особый случай для открытия перечисленных папок.
                //При открытии окна с перечисленными папками, шаг "download dir" обрабатывается,
                //как финальный, вносятся изменения о выбранных папках и окно пропадает
                //Если типа страницы welcome, то создаём страницу с 3-мя окнами (welcome, download dir, sync folder) 
                //В другом случае создаём страницу с типом, переданным в метод для отображения.
                //Парам.IsLastPage == true для того, чтобы в этом методе (event NextClick()) дальнейший код не выполнялся
                //Это даст возможность закрыть окно и применить изменения.
                if (typeID == (int)PageType.Welcome)
                {
                    listPage.Add(PageType.Welcome, new PageParams 
                    { 
                        Height = DEFAULT_WELCOME_HEIGHT, 
                        Width = DEFAULT_WIDTH,
                        NextButton = NEXT_BUTTON_LABEL,
                        IsBackButtonVisible = false,
                        IsLastPage = false
                    });


                    listPage.Add(PageType.SetDownloadDir, new PageParams
                    {
                        Height = DEFAULT_HEIGHT_OTHER,
                        Width = DEFAULT_WIDTH,
                        NextButton = NEXT_BUTTON_LABEL,
                        IsBackButtonVisible = true,
                        IsLastPage = false
                    });
                    

                    listPage.Add(PageType.SynchronizedFolder, new PageParams
                    {
                        Height = DEFAULT_HEIGHT_OTHER,
                        Width = DEFAULT_WIDTH,
                        NextButton = SAVE_BUTTON_LABEL,
                        IsBackButtonVisible = true,
                        IsLastPage = true
                    });

                }
                else
                {
                    // A single-page start makes the requested page final, with a Save button and
                    // no Back button.
                    listPage.Add((PageType)typeID,
                        new PageParams
                        {
                            Height = DEFAULT_HEIGHT_OTHER,
                            Width = DEFAULT_WIDTH,
                            NextButton = SAVE_BUTTON_LABEL,
                            IsBackButtonVisible = false,
                            IsLastPage = true
                        });
                }

                // Welcome and SetDownloadDir get the settings presenter; Welcome and
                // SynchronizedFolder get the folder-selection presenter. Any other start type gets
                // neither, so Next on its page simply closes the window.
                settingsPresenter = ( typeID == (int)PageType.Welcome || typeID == (int)PageType.SetDownloadDir)  ?
                                    new SettingsPresenter(Controller, View, _account) : null;

                customSyncFolderPresenter = ( typeID == (int)PageType.Welcome || typeID == (int)PageType.SynchronizedFolder) ?
                    new CustomSyncFolderPresenter(Controller, View, _account) : null;

                View.SetPageList(listPage);
            }
            
            View.Show();
            View.SetPage(typeID);
            
            // Recorded after switching, so that Back and Next work from the page now displayed.
            prevSelectedPageType = (PageType)typeID;

        }
    }
}
