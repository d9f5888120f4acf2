/*
 * Holds three status values for the Kkm device, each a plain read-write property over its own
 * private field: a fatal status, a current status and an integer document status.
 */
namespace Plugin.DeviceService.DevicesImpl.Kkm
{
    /// <summary>
    /// Класс с флагами статусов ККМ.
    /// </summary>
    public class StatusFlags
    {
        public FatalStatus Fatal
        {
            get { return mFatalStatus; }
            set { mFatalStatus = value; }
        }

        public CurrentStatus Current
        {
            get { return mCurrentStatus; }
            set { mCurrentStatus = value; }
        }

        /// <summary>
        /// An unchecked int; any value can be stored and read back.
        /// </summary>
        public int DocumentStatus
        {
            get { return mDocumentStatus; }
            set { mDocumentStatus = value; }
        }

        private FatalStatus mFatalStatus;
        private CurrentStatus mCurrentStatus;
        private int mDocumentStatus;
    }
}
