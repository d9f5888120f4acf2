using System;
using System.ComponentModel;

namespace Launcher.Services
{
    /// <summary> Аргументы события хода обновления </summary>
    public class UpdateProgressChangedEventArgs : ProgressChangedEventArgs
    {
        /// <summary>
        /// Тип обновления ("Plugin" или "Program+Plugins").
        /// </summary>
        public String Type;

        public UpdateProgressChangedEventArgs(int progressPercentage, Object userState, String type)
            : base(progressPercentage, userState)
        {
            Type = type;
        }
    }

    /// <summary> Аргументы события завершения обновления </summary>
    public class UpdateAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// Тип обновления ("Plugin" или "Program+Plugins").
        /// </summary>
        public String Type;

        public UpdateAsyncCompletedEventArgs(Exception error, bool cancelled, Object userState, String type)
            : base(error, cancelled, userState)
        {
            Type = type;
        }
    }
}
