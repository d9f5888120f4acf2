/*
 * Shows one modal InformerForm per configuration hash and keeps it findable by that hash for about
 * a minute. Show builds the configuration from the JSON parameters and reuses a stored form with
 * the same hash. Otherwise it creates the form on a new STA thread, waits for it to be stored, and
 * returns it marked as owned by this call. A one-second timer counts down each entry and drops it
 * once its timeout goes below zero. Close looks a form up by hash and runs its CloseForm on the
 * form's own thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Timers;

namespace Plugin.VideoCallService
{
    #region EventArgs
    /// <summary>
    /// Carries a form event's name and optional data; JavaScriptListener turns null data into an
    /// empty argument array.
    /// </summary>
    public class InformerEventArgs : EventArgs
    {
        public String EventName { get; set; }
        public String EventData { get; set; }
        public InformerEventArgs(String name) { EventName = name; }
        public InformerEventArgs(String name, String data) { EventName = name; EventData = data; }
    }

    #endregion

    public class Informer
    {
        /// <summary>
        /// Created eagerly, so the cleaning timer starts as soon as the class is first used.
        /// </summary>
        private static Informer _Instance = new Informer();
        public static Informer Instance { get { return _Instance; } }

        private class FormStat
        {
            public InformerForm form;
            public int timeout;
            /// <summary>
            /// Each entry starts with 60 ticks; the timer lowers this by one per second.
            /// </summary>
            public FormStat(InformerForm _form) 
            { 
                form = _form;
                timeout = 60;
            }
        }
        private Dictionary<String, FormStat> forms = new Dictionary<string,FormStat>();
        /// <summary>
        /// Started in the constructor; each tick counts down every entry's timeout.
        /// </summary>
        private System.Timers.Timer cleaningTimer = new System.Timers.Timer(1000);

        private Informer()
        {
            cleaningTimer.Elapsed += new ElapsedEventHandler(CleaningTimerElapsed);
            cleaningTimer.Start();
        }

        private void CleaningTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Iterates a snapshot of the keys, so removing entries during the loop does not
            // disturb the enumeration.
            List<String> keys = new List<string>(forms.Keys);
            for (int i = keys.Count;(--i) >= 0;)
                if (forms.ContainsKey(keys[i]))
                {
                    FormStat formStat = forms[keys[i]];
                    // Removal happens when the count drops below zero: 60 goes to -1 on the 61st
                    // tick, about 61 seconds after creation, whether or not the form is still
                    // open. After that, Show with the same hash creates a new form, and Close with
                    // that id does nothing.
                    if ((--formStat.timeout) < 0)
                        lock (forms) 
                        { 
                            forms.Remove(keys[i]); 
                        }
                }
        }

        public FormInfo Show(Json.JsonObject parameters)
        {
            lock (forms)
            {
                InformerConfiguration configuration = new InformerConfiguration(parameters);
                // The same configuration yields the same hash, so a repeated request gets the
                // existing form with Owner false and no new window.
                if (forms.ContainsKey(configuration.Hash))
                    return new FormInfo(false, forms[configuration.Hash].form, configuration.Hash);

                //Создаем форму и показываем ее
                ManualResetEvent onCreate = new ManualResetEvent(false);
                Exception createError = null;
                Thread showFormThread = new Thread(() =>
                {
                    InformerForm form = null;
                    try
                    {
                        form = new InformerForm(configuration);
                        form.FormClosed += FormClosed;
                        form.OnResult += FormResult;
                        forms.Add(configuration.Hash, new FormStat(form));
                    }
                    catch (Exception e) { createError = e; Lib.Log.WriteError("Informer Show. " + e); }
                    finally { onCreate.Set(); }

                    try
                    {
                        form.ShowDialog();
                    }
                    catch (Exception e) { Lib.Log.WriteError("Informer Show. " + e); }
                });

                showFormThread.Name = "Informer ShowDialog";
                showFormThread.SetApartmentState(ApartmentState.STA);
                showFormThread.Start();
                // Waits at most 2.5 seconds for the form to be created and stored; it does not
                // wait for the dialog, which blocks this thread until the form closes.
                onCreate.WaitOne(2500);

                // No stored entry after the wait means creation failed or took longer than 2.5
                // seconds; the thread is interrupted, given up to one second to end, and any entry
                // it stored late is removed.
                if (!forms.ContainsKey(configuration.Hash) || (forms.ContainsKey(configuration.Hash) && forms[configuration.Hash].form == null))
                {
                    //Не получилось создать форму - завершаем поток и запускаем все с начала
                    showFormThread.Interrupt();
                    showFormThread.Join(1000);
                    if (forms.ContainsKey(configuration.Hash))
                        forms.Remove(configuration.Hash);   
                }
                // A form whose constructor threw would throw again, so it is not tried anew: the
                // caller gets no form.
                if (createError != null)
                    return new FormInfo(true, null, configuration.Hash);
                // A slow creation with no error starts over; the recursive call re-enters the lock
                // it already holds, since Monitor locks are reentrant on the same thread.
                if (!forms.ContainsKey(configuration.Hash))
                    return Show(parameters);

                return new FormInfo(true, forms[configuration.Hash].form, configuration.Hash);
            }
        }

        public void Close(String id)
        {
            if (id == null || !forms.ContainsKey(id))
                return;

            try
            {
                InformerForm form = forms[id].form;
                // Invoke runs CloseForm on the thread that owns the form's window and blocks until
                // it returns.
                form.Invoke(new CloseDelegate(form.CloseForm));
            }catch{} //Форма могла закрыться во время проверки
        }

        private void FormResult(Object sender, InformerEventArgs args)
        {

        }

        private void FormClosed(Object sender, FormClosedEventArgs e)
        {
            
        }
    }

    /// <summary>
    /// Matches the parameterless CloseForm so it can be passed to Control.Invoke.
    /// </summary>
    public delegate void CloseDelegate();
    
}
