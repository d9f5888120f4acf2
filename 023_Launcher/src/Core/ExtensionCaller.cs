/*
 * Hosts one extension in its own AppDomain and forwards calls to it through a WebEnvironment proxy
 * created inside that domain. The constructor builds the domain, hooks its unhandled-exception and
 * unload events, creates the proxy and asks it to load the extension, whose returned Guid becomes
 * Id. Most methods forward to the proxy, sending StartMethod arguments as a JSON string and
 * parsing JSON descriptions on return. Teardown has two steps: Shutdown asks the extension to
 * stop, and Unload disposes the proxy and unloads the domain unless it is already marked unloaded.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using Json;
using Lib;
using Plugin;
using Launcher.Core;


namespace Launcher.Core
{
    [Serializable]
    class ExtensionCaller
    {
        public Guid Id { get; private set; }

        private WebEnvironment _WebEnvironment;
        private AppDomain _AppDomain;
        /// <summary>
        /// Set by the DomainUnload handler so that Unload skips calling AppDomain.Unload on a
        /// domain that is already gone.
        /// </summary>
        private bool _AppDomainUnloaded = false;


        public ExtensionCaller(ExtensionInfo extension, JsonObject parameters, string ownerId)
        {
            try
            {
                // Создание AppDomain
                AppDomainSetup setup = new AppDomainSetup();
                // The new domain probes the launcher's base directory and the extension's
                // directory for assemblies.
                setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
                setup.PrivateBinPath = Dispatcher.GetExtensionDir(extension);

                PermissionSet permissions = new PermissionSet(PermissionState.Unrestricted);

                // Domain name example: Name "Foo", Version "1.0" and an ownerId starting
                // "abcdef12" give "Foo-1.0-abcdef12". An ownerId shorter than eight characters
                // makes Substring throw, which sends construction into the catch block.
                _AppDomain = AppDomain.CreateDomain(
                        string.Format("{0}-{1}-{2}", extension.Name, extension.Version, ownerId.Substring(0, 8)),
                        AppDomain.CurrentDomain.Evidence,
                        setup,
                        permissions
                    );

                _AppDomain.UnhandledException += (sender, e) =>
                {
                    Log.WriteError("Unhandled exception in module:" + e.ExceptionObject.ToString());
                };

                _AppDomain.DomainUnload += (sender, e) =>
                {
                    _AppDomainUnloaded = true;
                };

                // Creates the WebEnvironment inside the new domain from the "Launcher" assembly.
                // The returned proxy carries every later call across the domain boundary.
                _WebEnvironment = (WebEnvironment)_AppDomain.CreateInstanceAndUnwrap("Launcher", "Launcher.Core.WebEnvironment");

                Id = _WebEnvironment.GetExtension(
                            Dispatcher.GetExtensionPath(extension),
                            extension,
                            parameters);
            }
            catch (Exception ex)
            {
                // Tears down whatever was built so far, clears the fields, sets Id to Guid.Empty
                // and rethrows, so construction fails instead of yielding a half-built caller.
                Log.WriteWarning("Exception: " + ex);

                Unload();
                _AppDomain = null;
                _WebEnvironment = null;
                Id = Guid.Empty;

                throw ex;
            }
        }

        public void ReceiveAnswer(RequestInfo requestInfo, string answer)
        {
            _WebEnvironment.ReceiveAnswer(requestInfo.QueryID, answer);
        }

        public JsonObject GetExtensionDescription(Guid objId)
        {
            string jsonStructure = _WebEnvironment.GetExtensionDescription(objId);
            // The proxy returns the description as JSON text, which is parsed on this side of the
            // boundary.
            return JsonConvert.Deserialize<JsonObject>(jsonStructure);
        }

        // Значимо для объектов ISBISObject и ISBISService, только они могут иметь вложенные.
        // Для других объектов - false.
        public bool ContainsInnerExtension(Guid objId)
        {
            return _WebEnvironment.ContainsInnerISBISObject(objId);
        }

        public void StartMethod(RequestInfo requestInfo, Guid objId, string method, object[] args, object[] argTypes)
        {
            // The request, the object Id as a string, the method name and the argument values and
            // types travel together as one serialized JSON string.
            MethodParameters arg = new MethodParameters(requestInfo, objId.ToString(), method, args, argTypes);
            string json = JsonConvert.Serialize(arg, false);
            _WebEnvironment.StartMethod(json);
        }

        /// <summary>
        /// Returns true only when a proxy exists and its Shutdown call did not throw.
        /// CallerUnloader queues the caller for unloading only on true. Without a proxy, the domain
        /// is unloaded directly here and false is returned.
        /// </summary>
        public bool Shutdown()
        {
            try
            {
                if (_WebEnvironment != null)
                {
                    _WebEnvironment.Shutdown(Id);
                    return true;
                }
                else
                {
                    Log.WriteWarning("WebEnvironment == null while connection closing.");
                    if (_AppDomain == null)
                    {
                        Log.WriteWarning("AppDomain == null while connection closing.");
                    }
                    else
                    {
                        AppDomain.Unload(_AppDomain);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
                return false;
            }
        }

        public void Unload()
        {
            // Called both from the constructor's failure path and by CallerUnloader. Each missing
            // piece only logs a warning, and errors are logged rather than thrown.
            string prefix = Id.ToString().Substring(0, 8);
            try
            {
                if (_WebEnvironment == null)
                {
                    Log.WriteWarning(prefix + " WebEnvironment == null while connection closing.");
                }
                else
                {
                    _WebEnvironment.Dispose();
                }
                if (_AppDomain == null)
                {
                    Log.WriteWarning(prefix + " AppDomain == null while connection closing.");
                }
                else if (_AppDomainUnloaded)
                {
                    Log.WriteWarning(prefix + " AppDomain already unloaded.");
                }
                else
                {
                    AppDomain.Unload(_AppDomain);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(prefix + " exception " + ex);
            }
        }

        public bool IsBusy()
        {
            return _WebEnvironment.IsBusy();
        }

        public bool IsBusyExternal(out DateTime lastCallTimeLabel)
        {
            return _WebEnvironment.IsBusyExternal(out lastCallTimeLabel);
        }

        public void ReloadSettings()
        {
            // Unlike the other forwarders, this one skips a missing proxy instead of throwing.
            if (_WebEnvironment != null)
            {
                _WebEnvironment.ReloadSettings();
            }
        }

        public void ReleasedByOwner(string ownerId)
        {
            _WebEnvironment.ReleasedByOwner(ownerId);
        }
    }
}
