/*
 * Connects a proximity card reader to the browser side. Port selection, subscription and reader
 * search are forwarded unchanged to ProxReaderImpl, and card events it raises are republished on
 * ToBrowserEvent. Init attaches the card handler and Shutdown detaches it, so the two are meant to
 * be called as a pair.
 */
using System;
using Plugin.DeviceService.DevicesImpl;
using Json;

namespace Plugin.DeviceService
{
    internal class ProxReader : ISBISObject
    {
        /// <summary>
        /// Обработчик событий для браузерной части.
        /// </summary>
        public event ToBrowserEventHandler ToBrowserEvent;

        /// <summary>
        /// Реализация работы с прокси-ридером.
        /// </summary>
        private ProxReaderImpl _proxReaderImpl;


        public ProxReader()
            : base()
		{
            _proxReaderImpl = new ProxReaderImpl();
		}



        public string CurrentPort
        {
            get
            {
                return this._proxReaderImpl.GetPort();
            }
            set
            {
                this._proxReaderImpl.SetPort(value);
            }
        }

        public JsonObject Subscribe(String port)
        {
            return _proxReaderImpl.Subscribe(port);
        }

        public JsonObject Unsubscribe()
        {
            return _proxReaderImpl.Unsubscribe();
        }

        public JsonObject FindReader(String port)
        {
            return _proxReaderImpl.FindReader(port);
        }

        /// <summary>
        /// Подписка на события от прокси-ридера.
        /// </summary>
        internal void Init()
        {
            this.SetCardEventHandler();
        }

        /// <summary>
        /// Отключение прокси-ридера от событий.
        /// </summary>
        internal void Shutdown()
        {
            this.UnsetCardEventHandler();
        }

        /// <summary>
        /// Each call adds one more subscription, so calling it twice without UnsetCardEventHandler
        /// delivers each card twice.
        /// </summary>
        internal void SetCardEventHandler()
        {
            this._proxReaderImpl.CardEvent += new ProxReaderImpl.CardEventHandler(this.CardEventHandler);
        }

        internal void UnsetCardEventHandler()
        {
            // Removing a newly created delegate works because delegates compare equal by target
            // and method.
            this._proxReaderImpl.CardEvent -= new ProxReaderImpl.CardEventHandler(this.CardEventHandler);
        }

        private void CardEventHandler(object sender, ProxReaderImpl.CardEventArgs args)
        {

            // Each card becomes a "pluginsCallbackEvents" message carrying the reader's event type
            // and a payload of card type then number. With no subscriber, the event is dropped.
            ToBrowserEventArgs browserArgs = new ToBrowserEventArgs(
                "pluginsCallbackEvents",
                args.EventType,
                new object[] { args.Type, args.Number });

            if (ToBrowserEvent != null)
            {
                ToBrowserEvent(sender, browserArgs);
            }
        }

    }
}
