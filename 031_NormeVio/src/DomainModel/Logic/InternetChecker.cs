using System.Data.SqlClient;
using System.Threading;
using Lib.Nets;

namespace NormeVio.DomainModel.Logic
{
    ///Класс для отслеживания состояния интернет-соединения

    public class InternetChecker
    {

        public delegate void InternetCheck();

        private TimerCallback _TimerCallback;

        /// <summary>
        /// One-shot timer; each check re-arms it, so runs never overlap and the interval counts
        /// from the end of the previous check.
        /// </summary>
        private Timer _Timer;

        /// <summary>
        /// 600000 ms is ten minutes between checks.
        /// </summary>
        private int _TimeoutMs = 600000;    //Интервал проверки интернет-соединения

        private string _Url = @"https://online.torvovia.ru";    //Url своего облака

            
        public InternetChecker() { }

        //Событие, что интернет-соединение закрыто
        public event InternetCheck OnInternetClose;

        //Событие, что интернет-соединение открыто
        public event InternetCheck OnInternetOpen;

        //Деструктор
        ~InternetChecker()
        {
            Stop();
        }

        //Создание таймера проверки наличия интернет-соединения
        public void Init()
        {
            _TimerCallback = new TimerCallback(Check);
            _Timer = new Timer(_TimerCallback, this, _TimeoutMs, -1); //Запуск первой проверки - Таймер запустится через _TimeoutMs миллисекунд. Таймер повторно запускаться не будет
            // The first check runs synchronously on the caller's thread, so Init blocks until the
            // request finishes or fails.
            Check(this); //начать проверку интернет-соединения немедленно
        }


        public void Init(string checkedUrl)
        {
            _Url = checkedUrl;
            Init();
        }

        public void Init(int timeout)
        {
            _TimeoutMs = timeout;
            Init();
        }

        public void Init(string checkedUrl, int timeout)
        {
            _Url = checkedUrl;
            _TimeoutMs = timeout;
            Init();
        }

        //Остановка таймера проверки наличия интернет-соединения
        public void Stop()
        {
            // Stop only drops the references; the next callback sees a null timer and neither
            // checks nor re-arms, which ends the cycle.
            _Timer = null;
            _TimerCallback = null;
        }

        //Проверка наличия интернет-соединения
        private void Check(object state)
        {
            if (_Timer != null)
            {
                try
                {
                    using (var wc = new TorvoviaWebClient())
                    {
                        try
                        {
                            wc.DownloadString(_Url);     //Download был заменен на DownloadString, потому что в режиме debug он намертво вешает приложение
                            if (OnInternetOpen != null)
                                OnInternetOpen();
                        }
                        catch
                        {
                            if (OnInternetClose != null)
                                OnInternetClose();
                        }
                    }
                }
                finally
                {
                    if (_Timer != null)
                        _Timer.Change(_TimeoutMs, Timeout.Infinite); //запуск повторной проверки - Таймер запустится через _TimeoutMs миллисекунд. Таймер повторно запускаться не будет 
                }
            }
        }

    }
}
