using System;
using System.Windows.Forms;
using Lib;

namespace Plugin.DeviceService.DevicesImpl.BarcodeScanner
{
    /// <summary>
    /// Смысл класса поиска устройства такой:
    /// 1) Класс Barcode поиском устройства не занимается. Сразу при инициализации забирает COMPort,
    /// который ранее был или задан явно, или был определён, как первый обнаруженный на момент
    /// запуска сервиса.
    /// 2) BarcodeScanner всвязи с этим не ищет сканер, а просто запускает первый из найденных
    /// Barcode'ов. Если в данный момент на ПК не один сканер, то это плохо - могут быть
    /// остальные не в том состояниии. Нужно создавать глобальный список сканеров и останавливать
    /// их срузу же после запуска.
    /// 3) В данном классе создаётся наблюдатель, который при обнаружении нового подключённого
    /// COM-устройства. НО бесполезность логики обретается в том, что в вышерасположенном классе
    /// занят только COM-порт, что не позволит подключить вместо одного - другое.
    /// 
    /// Управление сканером должно ложиться на класс BarcodeScanner.
    /// Управление Barcod'ом следует ложить на класс Barcode.
    /// </summary>
    internal class SystemDevicesChanged : NativeWindow, IDisposable
    {
        const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// Debounce window. One plug-in usually sends several WM_DEVICECHANGE messages, and they
        /// are reported as a single event.
        /// </summary>
        const int AccumulatingTimerTimeout = 3* 1000; // 3-4 sec is recommended for USB

        public delegate void DeviceStateChangedDelegate();
        public event DeviceStateChangedDelegate DeviceStateChangedEvent;

        private bool disposed = false;
        private Timer AccumulatingTimer;

		public SystemDevicesChanged()
		{
			AccumulatingTimer = new Timer();
			AccumulatingTimer.Interval = AccumulatingTimerTimeout;

			AccumulatingTimer.Tick += new EventHandler(DeviceAction);

			// Default CreateParams give a hidden top-level window, which receives broadcast
			// WM_DEVICECHANGE messages. This window and the timer need a message loop on the
			// creating thread. The caption is empty rather than null, which Mono refuses.
			CreateHandle(new CreateParams() { Caption = "" });
		}

        ~SystemDevicesChanged()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
 
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;
            // The window handle is destroyed only through Dispose(); the finalizer path skips it.
            if (disposing)
            {
                try
                {
                    DestroyHandle();
				}
				catch (Exception ex)
				{
					Log.WriteError(string.Format("Error {0}", ex.ToString()));
				}
			}
            disposed = true;
        }

        protected override void WndProc(ref Message message)
        {
            base.WndProc(ref message);

            if (message.Msg == WM_DEVICECHANGE)
            {
                // Calling Start on a running timer does not restart it, so the event fires 3 s
                // after the first message of a burst.
                AccumulatingTimer.Start();
            }
        }

        protected void DeviceAction(object sender, EventArgs e)
        {
            // Stopped before raising, so one burst gives one event, and later messages open a new
            // window.
            AccumulatingTimer.Stop();

            if (DeviceStateChangedEvent != null)
            {
                DeviceStateChangedEvent();
            }
        }
    }
}
