/*
 * Acts as the sync folder view by opening the folder set through the write-only SyncFolder
 * property in the system shell. It has no window of its own, and Close does nothing.
 */
using System.Windows.Forms;
using NormeVio.Common;

namespace NormeVio.UI.WinForms
{
    public class SyncFolderForm : ISyncFolderView, IView
    {
        private string _syncFolder = null;
        
        public void Show()
        {
            try
            {
                // A null or empty folder makes Show do nothing.
                if (!string.IsNullOrEmpty(_syncFolder))
                {
                    System.Diagnostics.Process.Start(_syncFolder);
                }
            }
            catch
            {
                MessageBox.Show("Ошибка: Папка " + _syncFolder + " не существует или не найдена.");
            }
        }

        public void Close()
        {
        }

        public string SyncFolder
        {
            set { _syncFolder = value; }
        }
    }
}
