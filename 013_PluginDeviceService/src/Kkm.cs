/*
 * Exposes the cash register to the plugin. The constructor loads the stored register settings,
 * builds a KkmImpl from them and listens for its settings event, so settings the implementation
 * changes are written back and saved. Run passes each command object to KkmImpl.HandleCommand and
 * turns any exception into a log entry plus an "error_description" field. Driver start-up and
 * release are forwarded as they are.
 */
using System;
using Lib;
using Plugin.DeviceService.DevicesImpl.Kkm;
using Json;

namespace Plugin.DeviceService
{
    class Kkm : ISBISObject
    {
        #region Закрытые поля
        private KkmImpl _kkmImpl;
        #endregion

        #region Конструкторы
        public Kkm() : base()
        {
            KkmInitDriversSettings settings = this._LoadSettings();
            this._kkmImpl = new KkmImpl(settings);
            this._kkmImpl.SetSettingsEvent += new KkmImpl.SetSettingsHandler(_kkmImpl_SetSettingsEvent);
        }
        #endregion

        #region Методы
        public JsonObject Run(JsonObject Params)
        {
            JsonObject RetObj = new JsonObject();

            try
            {
                RetObj = this._kkmImpl.HandleCommand(Params);
            } catch (Exception Ex)
            {
                Log.WriteError("Error while handling the command to KKM: " + Ex.ToString());
                // When HandleCommand throws, RetObj is still the empty object created above, so
                // the result carries only the exception text.
                if (!RetObj.ContainsKey("error_description"))
                {
                    RetObj.Add("error_description", Ex.ToString());
                }
            }

            return RetObj;
        }
        #endregion

        #region Публичные методы
        internal void PreInitKkmDrivers()
        {
            this._kkmImpl.InitDrivers();
        }

        internal void ReleaseKkmDrivers()
        {
            this._kkmImpl.ReleaseDrivers();
        }
        #endregion

        #region Закрытые методы
        private KkmInitDriversSettings _LoadSettings()
        {
            DeviceServiceSettingsManager.Load();
            DeviceServiceSettings cat = DeviceServiceSettingsManager.GetDeviceServiceSettings();
            KkmInitDriversSettings res = cat.KkmSettings;

            return res;
        }

        /// <summary>
        /// Replaces the register section of the shared settings object, then saves all settings
        /// through DeviceServiceSettingsManager.
        /// </summary>
        private void _kkmImpl_SetSettingsEvent(KkmInitDriversSettings settingsToSet)
        {
            DeviceServiceSettings cat = DeviceServiceSettingsManager.GetDeviceServiceSettings();
            cat.KkmSettings = settingsToSet;
            DeviceServiceSettingsManager.Save();
        }
        #endregion
    }

}
