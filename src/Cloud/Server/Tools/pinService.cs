/*
 * Provides a base class for Windows services whose work runs on one background thread. Run creates
 * the subclass instance, and ServiceCanStart checks the required names and handles switches that
 * install, start, update or uninstall the service through sc.exe and the registry. Only when no
 * switch is given is the instance handed to ServiceBase.Run. OnStart then starts
 * WorkingThreadMainLoop, which takes a machine-wide mutex named after ServiceGUID, calls
 * InitConfiguration once, and calls OnProcessOneStep in a loop paced by ServiceDelayMilliseconds
 * until the stop event is set. Messages go to the Application event log under the install name.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Threading;
using System.IO;


namespace Solberix.Cloud.Server.Tools
{
    /// <summary>
    /// A user defined service based on the .NET System.ServiceProcess.ServiceBase class
    /// In order to implement this pinService class, you should do the following:
    ///     • you have to override the following methods System.ServiceProcess.ServiceBase class
    ///         • pinService.ServiceInstallName and pinService.ServiceDisplayName 
    ///         • pinService.ServiceGUID to define a machine wide unique pinService reference
    ///         • ideally pinService.ServiceDescription
    ///     • you have to implement the methods below and provide executable code
    ///         • pinService.InitConfiguration to execute code before the service main loop gets started and to read xml config files if needed
    ///         • pinService.OnProcessOneStep to execute on each service main loop cycle
    ///     • provide in your Main function or wherever you start your service execution
    ///         • pinService.Run
    /// Service installation has to be done by parameter /install
    /// </summary>
    public class pinService : ServiceBase
    {
        #region Service framework

        /// <summary>
        /// Defines the name the service is installed under. Has to be overridden,
        /// the default implementation throws an exception
        /// </summary>
        public virtual string ServiceInstallName
        {
            // ServiceCanStart reads this property and turns the exception into a logged failure,
            // so a subclass that does not override it never runs.
            get { throw (new NotImplementedException("Die pinService.ServiceInstallName Eigenschaft wurde nicht überschrieben und definiert"));}
        }

        /// <summary>
        /// Define the display naame of the service. Has to return the service display 
        /// name displayed in the system services administration tool services.msc
        /// </summary>
        public virtual string ServiceDisplayName
        {
               get{ throw (new NotImplementedException("Die pinService.ServiceDisplayName Eigenschaft wurde nicht überschrieben und definiert"));}
        }
            
        /// <summary>
        /// Description of the service. Returns an empty string by default
        /// </summary>
        public virtual string ServiceDescription
        {
            // Written to the registry Description value on /install or /update.
            get{ return ""; }
        }
        
        /// <summary>
        /// Defines the unique machinewide unique GUID of the service. Get the GUID by using the programm 
        /// available by keypress Ctrl+G and the program Guidgen.exe. There must be a GUID defined.
        /// </summary>
        public virtual string ServiceGUID
        {
            // Also names the global mutex, so two services with the same value cannot run their
            // loops at the same time.
            get { throw (new NotImplementedException("Die pinService.ServiceGUID Eigenschaft wurde nicht überschrieben und definiert"));}
        }
        
        /// <summary>
        /// Delay in milliseconds between two cycles of the service main loop. Values below 1 are set to 1.
        /// </summary>
        public int ServiceDelayMilliseconds
        {
            get
            {
                return serviceDelayMilliseconds;
            }
            set
            {
                lock (this.serviceDelayMillisecondsLock)
                {
                    try
                    {
                        if (value < 1)
                        {
                            serviceDelayMilliseconds = 1;
                        }
                        else
                        {
                            serviceDelayMilliseconds = value;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the folder of the first command-line argument with a trailing backslash; for
        /// example, C:\svc\bin\wol.exe gives C:\svc\bin\. It falls back to the current directory
        /// when the argument has no backslash (Substring then throws) or the folder does not exist.
        /// The value is recomputed on every call.
        /// </summary>
        public static string StartupPath
        {
            get
            {
                string path = null;
                
                try
                {
                    path = Environment.GetCommandLineArgs()[0];
                    path = path.Substring(0, path.LastIndexOf("\\"));

                    if (string.IsNullOrEmpty(path.Trim()) || Directory.Exists(path) == false)
                    {
                        path = null;
                    }
                }
                catch
                {
                    path = null;
                }

                if (string.IsNullOrEmpty(path))
                {
                    path = Environment.CurrentDirectory;
                }

                if (path.EndsWith("\\") == false)
                {
                    path +="\\";
                }

                return path;
            }
        }

        #endregion

        #region Constructor and service startup

       /// <summary>
       /// Start routine to start the service inside of other programms or if the service resists in its 
       /// own execution file and environment
       /// </summary>
       /// <param name="derivatedClassType">Typeof(mypinService)</param>
       public static void Run(Type derivatedClassType)
       {
           // The type needs a public parameterless constructor and must derive from pinService, or
           // this line throws.
           pinService servicetoRun = (pinService)Activator.CreateInstance(derivatedClassType);
           
           if (servicetoRun.ServiceCanStart())
           {
               Run(new ServiceBase[] { servicetoRun });
           }
       }

       /// <summary>
       /// Checks if service can be started properly
       /// </summary>
       /// <returns></returns>
       public bool ServiceCanStart()
       {
           // Ends as false when a required name is missing or any switch was given, which keeps
           // the process out of the service dispatcher.
           bool bRun = true;
           
           try
           {
               // A property that is not overridden throws NotImplementedException, which the catch
               // below logs in the same way as an empty name.
               if (string.IsNullOrEmpty(ServiceDisplayName) || 
                   string.IsNullOrEmpty(ServiceGUID) || 
                   string.IsNullOrEmpty(ServiceInstallName))
               {
                   throw new Exception("Die Eigenschaften pinService.ServiceDisplayName, pinService.ServiceGUID und pinService.ServiceInstallName dürfen nicht leer sein!");
               }
           }
           catch (Exception ex)
           {
               bRun = false;

               Log("Der Dienst wurde fehlerhaft implementier : " + ex.Message, true, 50010);
           }
           
           // Each argument, including the executable path, is lowercased and trimmed, so
           // "/INSTALL" matches. Uninstall wins in any order: "/i /u" and "/u /i" both only
           // uninstall. Install also sets update, so the description is written right after the
           // service is created.
           bool install = false, uninstall = false, update = false, 
                startAfterInstallation=false;
           
           string cmdline;

           foreach (string arg in Environment.GetCommandLineArgs())
           {
               cmdline = arg.ToLower().Trim();
               
               if (!uninstall)
               {
                   if (cmdline == "/install" || cmdline == "/i" || cmdline == "-install" || cmdline == "-i")
                   {
                       bRun = false; install = true; update = true;
                   }
               }
               if (!uninstall)
               {
                   if (cmdline == "/start" || cmdline == "/s" || cmdline == "-start" || cmdline == "-s")
                   {
                       bRun = false; startAfterInstallation = true;
                   }
               }
               if (!uninstall)
               {
                   if (cmdline == "/update" || cmdline == "-update")
                   {
                       update = true;
                   }
               }
               if (cmdline == "/uninstall" || cmdline == "/u" || cmdline == "-uninstall" || cmdline == "-u")
               {
                   bRun = false; install = false; update = false; startAfterInstallation = false; uninstall = true;
               }
           }

           #region " Install "
           if (install)
           {
               try
               {
                   using Process process = new Process();
                   Log("The " + ServiceDisplayName + " service shall be installed here: " + Environment.GetCommandLineArgs()[0], false, 10011);
                   string fileName = Process.GetCurrentProcess().MainModule.FileName;
                   // For the name N and the path C:\a b\x.exe, this gives: create "N" start= auto
                   // binPath= "\"C:\a b\x.exe\"" DisplayName= "…". The escaped inner quotes keep
                   // spaces in the path intact.
                   process.StartInfo.Arguments = "create \"" + ServiceInstallName + "\" start= auto " + "binPath= \"\\\"" + 
                       fileName + "\\\"\" DisplayName= \"" + ServiceDisplayName + "\"";
                   process.StartInfo.FileName = "sc.exe";
                   process.StartInfo.CreateNoWindow = true;
                   process.StartInfo.RedirectStandardError = true;
                   process.StartInfo.RedirectStandardOutput = true;
                   process.StartInfo.UseShellExecute = false;
                   process.Start();
                   process.WaitForExit();

                   // A first output line ending in ':' is taken as an error header, and the rest
                   // of the output is added to the message. If there is no output, ReadLine
                   // returns null and the failure branch logs it.
                   string returnValue = process.StandardOutput.ReadLine();
                   if (returnValue.EndsWith(":"))
                   {
                       throw new Exception(returnValue + process.StandardOutput.ReadToEnd());
                   }
                   else
                   {
                       Log("The " + ServiceDisplayName + " service has been successfully installed: " + returnValue + process.StandardOutput.ReadToEnd(), false, 10011);
                   }
               }
               catch (Exception ex)
               {
                   Log("The " + ServiceDisplayName + " service installation failed: " + ex.Message, true, 50011);
               }
           }
           #endregion

           #region Start Service
           if (startAfterInstallation)
           {
               try
               {
                   using Process process = new Process();
                   Log("The " + ServiceDisplayName + " service is started", false, 10011);
                   string fileName = Process.GetCurrentProcess().MainModule.FileName;
                   process.StartInfo.Arguments = "start \"" + ServiceInstallName;
                   process.StartInfo.FileName = "sc.exe";
                   process.StartInfo.CreateNoWindow = true;
                   process.StartInfo.RedirectStandardError = true;
                   process.StartInfo.RedirectStandardOutput = true;
                   process.StartInfo.UseShellExecute = false;
                   process.Start();

                   process.WaitForExit();

                   string returnValue = process.StandardOutput.ReadLine();

                   if (returnValue.EndsWith(":"))
                   {
                       throw new Exception(returnValue + process.StandardOutput.ReadToEnd());
                   }
                   else
                   {
                       Log("The " + ServiceDisplayName + " service has been successfully started", false, 10011);
                   }
               }
               catch (Exception ex)
               {
                   Log("The " + ServiceDisplayName + " service start failed: " + ex.Message, true, 50011);

               }
           }
           #endregion

           #region "Update"
           if (update)
           {
               try
               {
                   using RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceInstallName, true);
                   regKey.SetValue("Description", ServiceDescription);
                   // sc create already set the display name during install, so it is written here
                   // only for a plain /update.
                   if (!install)
                   {
                       regKey.SetValue("DisplayName", ServiceDisplayName);
                   }
                   Log("The " + ServiceDisplayName + " service has been successfully updated", false, 10012);
               }
               catch (Exception ex)
               {
                   Log("The " + ServiceDisplayName + " service update failed: " + ex.Message, true, 50012);
               }

           }
           #endregion

           #region " Uninstall "
           if (uninstall)
           {
               try
               {
                   using Process process = new Process();
                   // Removes the service entry under the same install name that create used.
                   process.StartInfo.Arguments = "delete \"" + ServiceInstallName + "\"";
                   process.StartInfo.FileName = "sc.exe";
                   process.StartInfo.CreateNoWindow = true;
                   process.StartInfo.RedirectStandardError = true;
                   process.StartInfo.RedirectStandardOutput = true;
                   process.StartInfo.UseShellExecute = false;
                   process.Start();
                   process.WaitForExit();

                   string returnValue = process.StandardOutput.ReadLine();
                   if (returnValue.EndsWith(":"))
                   {
                       throw new Exception(returnValue + process.StandardOutput.ReadToEnd());
                   }
                   else
                   {
                       Log("The " + ServiceDisplayName + " service has been successfully deinstaled: " + returnValue + process.StandardOutput.ReadToEnd(), false, 10013);
                   }
               }
               catch (Exception ex)
               {
                   Log("The " + ServiceDisplayName + " service deinstallation failed: " + ex.Message, true, 50013);
               }
           }
           #endregion

           // When this is false, Run returns without entering the dispatcher, so the process ends
           // after the install or uninstall work.
           return bRun;
       }

        #endregion

       #region Internal utilities
        /// <summary>
        /// log information into eventlog public available for ext service use
        /// </summary>
        /// <param name="Message">Log message</param>
        /// <param name="Error">is an error message</param>
        /// <param name="InternalID">optional error id for external automatic processing</param>
       protected void Log(String Message, Boolean Error, Int32 InternalID)
       {
           // Falls back to the class name when ServiceInstallName is not overridden, so failures
           // in ServiceCanStart can still be logged.
           string service = this.GetType().Name;
           try
           {
               service = ServiceInstallName;
           }
           catch { }
           try
           {
               // Creating a source needs administrative rights. Every step swallows its errors, so
               // Log never throws. Callers pass IDs in the 1xxxx range for information and 5xxxx
               // for errors, and these become the event IDs.
               if (!EventLog.SourceExists(service))
               {
                   EventLog.CreateEventSource(service, "Application");
               }
           }
           catch{}
           try
           {
               if (Error)
               {
                   EventLog.WriteEntry(service, Message, EventLogEntryType.Error, InternalID);
               }
               else
               {
                   EventLog.WriteEntry(service, Message, EventLogEntryType.Information, InternalID);
               }
           }
           catch { }
       }
       
       
       #endregion

       #region Befehlsverarbeitung
       protected override void OnStart(string[] args)
        {
            // The stop event is reset so that a start after an earlier stop runs the loop again.
            // The work goes to a thread so that OnStart returns at once.
            this.eventStopWorkingThreadMainLoop.Reset();
            this.mainWorkingThread = new Thread(this.WorkingThreadMainLoop);
            this.mainWorkingThread.Start();
        }

        protected override void OnStop()
        {
            // Only signals the loop and does not wait for the thread to finish.
            this.eventStopWorkingThreadMainLoop.Set();
        }

        protected virtual void OnProcessOneStep()
        {
        }

        protected virtual Boolean InitConfiguration()
        {
            return true;
        }

        #endregion

        #region Service working thread handling


        /// <summary>
        /// Lets a subclass end the loop from inside. The thread then calls Stop, which reports the
        /// service as stopped.
        /// </summary>
        protected void StopService()
        {
            this.eventStopWorkingThreadMainLoop.Set();
        }

        protected void TerminateThread()
        {
            if (this.mainWorkingThread != null)
            {
                try
                {
                    if (this.mainWorkingThread.IsAlive)
                    {
                        this.mainWorkingThread.Abort();
                    }
                }
                catch{}
            }
        }


        #region Service Main Thread
        protected void WorkingThreadMainLoop()
        {
            if (this.singleThreadExecutionEnforcement == null)
            {
			    // The "Global\" prefix makes the mutex visible across all sessions. It is created
			    // once per instance and reused across restarts.
			    this.singleThreadExecutionEnforcement = new Mutex (false, "Global\\" + this.ServiceGUID);
            }
            Boolean running = false;

            try
            {

                // Waits only 1 ms, so a second instance gives up at once instead of queueing
                // behind the first.
                if (this.singleThreadExecutionEnforcement.WaitOne(1))
                {
                    running = true;
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous owner ended without releasing the mutex. Ownership still passes to
                // this thread, so this counts as acquired.
                running = true;
            }

            if (!running)
            {
                Log("Ein Dienst oder Programm mit der GUID (Einmalige Kennung festgelegt in der überschriebenen pinService.ServiceGUID Eigenschaft) '" + 
                    this.ServiceGUID + "' wird schon aufgeführt. Der Dienst wird beendet!", true, 50110);
            }
            else
            {
                try
                {
                    // If InitConfiguration returns false or throws, the mutex is released and the
                    // loop is skipped.
                    running = InitConfiguration();
                }
                catch (Exception ex)
                {
                    running = false;
                    Log("Exception in Thread initialising: " + ex.Message, true, 50102);
                }
                if (!running)
                {
                    this.singleThreadExecutionEnforcement.ReleaseMutex();
                }
            }

            if (running)
            {
                try
                {
                    // The first wait is 1 ms. After that, ServiceDelayMilliseconds is read on
                    // every cycle, so changes take effect at the next wait. For example, with 25
                    // each cycle waits up to 25 ms, and the loop ends as soon as the event is set.
                    for (int i = 1; !this.eventStopWorkingThreadMainLoop.WaitOne(i) ; i = this.ServiceDelayMilliseconds)
                    {
                        OnProcessOneStep();
                    }
                }
                catch (Exception ex)
                {
                    // An exception from OnProcessOneStep ends the loop for good; it is logged, and
                    // the service then stops.
                    Log("Exception in thread processing" + ex.Message, true, 50103);
                }

                // A mutex can only be released by the thread that owns it, which is why the
                // release happens here on the worker thread.
                this.singleThreadExecutionEnforcement.ReleaseMutex();
            }

            try
            {
                // Reached on every path, including a refused mutex and a failed configuration.
                // ServiceBase.Stop runs OnStop and reports the service as stopped, and its errors
                // are ignored.
                Stop();
            }
            catch{}
        }
        #endregion

        #endregion

        #region Private members __________________________________________
        
        /// <summary>
        /// Manual reset, so once it is set it stays set until OnStart resets it.
        /// </summary>
        private ManualResetEvent eventStopWorkingThreadMainLoop = new ManualResetEvent(false);
        private Thread mainWorkingThread;
        private Mutex singleThreadExecutionEnforcement;
        /// <summary>
        /// Default delay between loop cycles; InitConfiguration may change it through the property.
        /// </summary>
        private int serviceDelayMilliseconds = 1000;
        private Object serviceDelayMillisecondsLock = new Object();
        
        #endregion
    }
}
