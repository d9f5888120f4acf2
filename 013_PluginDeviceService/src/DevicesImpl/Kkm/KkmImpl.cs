/*
 * Routes JSON commands to Kkm drivers that are created by reflection from the "Driver" name in
 * each request and cached per name in kkmMap. A driver first seen in a command is also appended to
 * the shared initSettings list, and SetSettingsEvent is raised so the list can be stored and
 * InitDrivers can create the driver up front later. A driver that fails to load is taken off that
 * list again. Each ordinary command runs SwitchOn, Route and SwitchOff, with the request object
 * carrying the result back. "Configure" and "SetPathToServiceUtility" are answered without
 * switching the device on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Windows.Forms;

using Lib;
using Json;

namespace Plugin.DeviceService.DevicesImpl.Kkm
{
    public class KkmImpl
    {

        /// <summary>
        /// Event for setting settings
        /// </summary>
        public delegate void SetSettingsHandler(KkmInitDriversSettings settingsToSet);
        /// <summary>
        /// Raised with the live initSettings instance after each change to the driver list or to
        /// the service utility paths.
        /// </summary>
        public event SetSettingsHandler SetSettingsEvent;

        /// <summary>
        /// Map - driver name <-> driver instance
        /// </summary>
        private Dictionary<string, IKkm> kkmMap = new Dictionary<string, IKkm>();

        /// <summary>
        /// Only HandleCommand takes this lock, so commands run one at a time across all drivers.
        /// </summary>
        private object padLock = new object();

        /// <summary>
        /// Additional settings for using Kkm
        /// </summary>
        private KkmInitDriversSettings initSettings;

        public KkmImpl(KkmInitDriversSettings _initSettings)
        {
            initSettings = _initSettings;
        }

        /// <summary>
        /// Handle all Kkm commands
        /// </summary>
        /// <param name="Params"></param>
        /// <returns></returns>
        public JsonObject HandleCommand(JsonObject Params)
        {
            lock (padLock)
            {
                JsonObject res = new JsonObject();
                JsonString driver;
                string driverName;

                if (Params.ContainsKey("Driver"))
                {
                    // A "Driver" value that is not a JSON string throws here, outside any try, so
                    // the exception leaves HandleCommand.
                    driver = (JsonString)Params["Driver"];
                    driverName = driver.Value;
                }
                else
                {
                    res.Add("result", "error");
                    res.Add("error_description", "Тип драйвера ККМ не определён");

                    return res;
                }

                if (!kkmMap.ContainsKey(driverName))
                {
                    // Registered before creation so it is persisted for InitDrivers. If creation
                    // fails, the entry is removed again, which raises SetSettingsEvent a second
                    // time.
                    AddToInitSettings(driverName);
 
                    try
                    {
                        AddDriverToMap(driverName);
                    }
                    catch (Exception e)
                    {
                        RemoveFromInitSettings(driverName);
                        res.Add("result", "error");
                        res.Add("error_description", "Не удалось инициализировать драйвер ККМ");

                        return res;
                    }
                }

                IKkm kkm = kkmMap[driverName];
                // The request object becomes the driver's working object. Results are added to it
                // and it is returned as the response, so the caller's Params is modified.
                kkm.InOut = Params;

                // pseudo commands
                if (kkm.Command == "Configure")
                {
                    return Configure(kkm);
                }

                if (kkm.Command == "SetPathToServiceUtility")
                {
                    return SetPathToServiceUtility(kkm);
                }

                // Switch On
                int err = kkm.SwitchOn();
                // A non-zero code from SwitchOn or Route becomes "result":"error" plus a
                // description. SwitchOff is still called, and its own code is ignored on these
                // paths.
                if (err != 0)
                {
                    kkm.InOut.Add("result", "error");
                    kkm.SetErrorDescription(err);

                    kkm.SwitchOff();

                    res = kkm.InOut;

                    return res;
                }

                // Route
                err = kkm.Route();
                if (err != 0)
                {
                    kkm.InOut.Add("result", "error");
                    kkm.SetErrorDescription(err);

                    kkm.SwitchOff();

                    res = kkm.InOut;

                    return res;
                }

                // Success is written before SwitchOff; a SwitchOff failure then replaces the
                // existing "result" key through the indexer instead of adding it again.
                kkm.InOut.Add("result", "success");
                res = kkm.InOut;

                // Switch Off
                int err_off = kkm.SwitchOff();
                if (err_off != 0)
                {
                    kkm.InOut["result"] = new JsonString("error");
                    kkm.SetErrorDescription(err_off);
                    res = kkm.InOut;
                }

                return res;
            }
        }

        /// <summary>
        /// Create and init predefined drivers
        /// </summary>
        public void InitDrivers()
        {
            JsonString driver;
            string driverName;

            List<JsonObject> initList = initSettings.DRIVERS_TO_INIT_LIST;
            List<String> driversNotFound = new List<String>();

            // Each entry needs a string "Driver" key; a bad one throws out of InitDrivers, since
            // only AddDriverToMap is guarded.
            foreach (JsonObject drv in initList)
            {
                driver = (JsonString)(drv["Driver"]);
                driverName = driver.Value;

                try
                {
                    AddDriverToMap(driverName);
                }
                catch (Exception e)
                {
                   driversNotFound.Add(driverName);
                }
            }

            // Failed names are removed after the loop because removing from DRIVERS_TO_INIT_LIST
            // while enumerating it would throw.
            foreach (string notFoundName in driversNotFound)
            {
                RemoveFromInitSettings(notFoundName);
            }
        }

        /// <summary>
        /// Releasing all drivers
        /// </summary>
        public void ReleaseDrivers()
        {
            // The map is not cleared, so later commands reuse the released instances.
            foreach (string driver_name in kkmMap.Keys)
            {
                kkmMap[driver_name].Release();
            }
        } 

        /// <summary>
        /// Appends without a duplicate check; HandleCommand calls it only for names not yet in
        /// kkmMap.
        /// </summary>
        private void AddToInitSettings(string _driver)
        {
            JsonObject driver = new JsonObject();
            
            driver.Add("Driver", _driver);
            
            initSettings.DRIVERS_TO_INIT_LIST.Add(driver);        

            if (SetSettingsEvent != null)
            {
                SetSettingsEvent(initSettings);
            }
        }

        private void RemoveFromInitSettings(string _driver)
        {            
            // Only the first matching entry is removed. The break ends the enumeration right after
            // Remove, so the foreach never continues over the changed list.
            foreach (JsonObject driver in initSettings.DRIVERS_TO_INIT_LIST)
            {
                if (_driver == ((JsonString)driver["Driver"]).Value)
                {
                    initSettings.DRIVERS_TO_INIT_LIST.Remove(driver);
                    break;
                }
            }            

            if (SetSettingsEvent != null)
            {
                SetSettingsEvent(initSettings);
            }
        }

        /// <summary>
        /// Paths are keyed by driver class name; String.Empty means no path is set.
        /// </summary>
        protected String GetPathToServiceUtility(String driver)
        {
            JsonObject serviceUtilities = initSettings.ServiceUtilities;
            
            if (serviceUtilities.ContainsKey(driver))
            {
                JsonString serviceUtilityPath = (JsonString)serviceUtilities[driver];
                return serviceUtilityPath.Value;
            }

            return String.Empty;
        }
        
        private JsonObject SetPathToServiceUtility(IKkm device)
        {
            // AddDriverToMap resolves the type from the driver name, so this class name normally
            // equals the "Driver" value.
            string driver = device.GetType().Name;
            
            JsonObject res = device.InOut;

            if (!res.ContainsKey("new_path"))
            {
                res.Add("result", "error");
                res.Add("error_description", "Не задан \r\nновый путь к сервисной утилите для драйвера " + driver);
                return res;
            }
            
            JsonObject serviceUtilities = initSettings.ServiceUtilities;
            JsonString newPath = (JsonString)res["new_path"];
            // The indexer replaces an existing path or adds a new one.
            serviceUtilities[driver] = newPath;

            if (SetSettingsEvent != null)
            {
                SetSettingsEvent(initSettings);
            }

            res.Add("result", "success");
            return res;
        }

        private JsonObject Configure(IKkm device)
        {
            JsonObject res = device.InOut;
            string driver = device.GetType().Name;

            string serviceUtilityPath = GetPathToServiceUtility(driver);
            if (serviceUtilityPath == String.Empty)
            {
                res.Add("result", "error");
                res.Add("error_description", "Не задан \r\nпуть к сервисной утилите для драйвера " + driver + ".");
                return res;
            }

            int res_code = 0;
            try
            {
                // Process.Start returns null when no new process was started. That case and any
                // exception share one code, which only selects the error branch below.
                if (Process.Start(serviceUtilityPath) != null)
                {
                    res_code = 0;
                }
                else
                {
                    res_code = 1000014;
                }
            }
            catch (Exception err)
            {
                res_code = 1000014;
            }

            if (res_code != 0)
            {
                res.Add("result", "error");
                res.Add("error_description", "Не удалось запустить \r\nсервисную утилиту " + serviceUtilityPath + ". Проверьте расположение файла.");
            }
            else
            {
                res.Add("result", "success");
            }
            return res;
        }
        
        private void AddDriverToMap(string driverName)
        {
            try
            {
                // For driver name "Foo" this resolves "Plugin.DeviceService.DevicesImpl.Kkm.Foo".
                // Type.GetType without an assembly name searches only the calling assembly and
                // mscorlib, so drivers must live there under this class's namespace.
                string driverNamePath = GetType().Namespace + "." + driverName;
                Type driverNameType = Type.GetType(driverNamePath);

                if (driverNameType == null)
                {
                    throw new Exception("Драйвер " + driverName + " не поддерживается.");
                }

                // The type needs a public parameterless constructor and must implement IKkm;
                // otherwise the exception lands in the catch below.
                IKkm driver = (IKkm)Activator.CreateInstance(driverNameType);

                // Stored before Create so the catch can drop it; only drivers whose Create
                // succeeded stay in the map.
                kkmMap[driverName] = driver;
                kkmMap[driverName].Create();
            }
            catch (Exception e)
            {
                kkmMap.Remove(driverName);

                Log.WriteInfo("Error while init driver(s) of KKM: " + e.Message);
                // Each failure shows a modal message box, so InitDrivers shows one per driver that
                // fails.
                MessageBox.Show(e.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // HandleCommand turns the rethrown exception into an error response; InitDrivers
                // collects the name for removal.
                throw e;
            }
        }
    }
}
