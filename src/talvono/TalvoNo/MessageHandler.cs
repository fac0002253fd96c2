/*
 * Runs a request/response loop with a GUI client over two named pipes and turns the local storage
 * devices into JSON messages. A server pipe accepts one connection at a time, and a one-second
 * timer polls it. Each connection yields at most one line, which is deserialized and dispatched on
 * a pool thread, and the reply is written back as a single line over a second pipe that this code
 * opens as a client. Scan lists devices through DeviceApi, wraps each one in an interface-specific
 * resource object, and caches it in resourceMaps by identifier. It then advertises each device's
 * actions and payloads. HandleIndividual answers later per-device requests from that cache, so a
 * device is only reachable after a scan has seen it. StartServer must run first, because it sets
 * the event log and creates the map that every other method uses.
 */
using TalvoNo.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Timers;
using static TalvoNo.MessageSchema;
using static TalvoNo.YadlSata;
using static TalvoNo.YadlNvme;
using static TalvoNo.YadlScsi;
using System.Linq;
using Resource = TalvoNo.Resources.Resource;

namespace TalvoNo
{
    class MessageHandler
    {
        /// <summary>
        /// Taken only briefly around each write of awaitingFenlenoGuiConnection, but OnFenlenoTimer
        /// holds it for a whole tick. A flag change therefore waits for any running tick, and a
        /// tick gives up if the lock stays busy for one second.
        /// </summary>
        private static readonly object awaitingFenlenoGuiConnectionLock = new object();
        /// <summary>
        /// Guards readingFromFenlenoGui in the same way. OnFenlenoTimer holds it for the whole
        /// tick, including the blocking read, so overlapping ticks are turned away while a read is
        /// in progress.
        /// </summary>
        private static readonly object readingFromFenlenoGuiLock = new object();
        /// <summary>
        /// True from just before a server pipe is created until a client connects to it. While it
        /// is set, the timer does not start another server.
        /// </summary>
        private static volatile bool awaitingFenlenoGuiConnection = false;
        /// <summary>
        /// True while ReadFenlenoMessage is running, including its cleanup in the finally block. It
        /// is cleared only after the stream has been closed and disposed.
        /// </summary>
        private static volatile bool readingFromFenlenoGui = false;

        /// <summary>
        /// The single inbound server stream. It is replaced each time a connection wait starts and
        /// is closed after every read, so one connection carries at most one request line.
        /// </summary>
        private static volatile NamedPipeServerStream fenlenoPipeServerStream;
        /// <summary>
        /// Recreated on every read over the current server stream. It is closed together with that
        /// stream in ReadFenlenoMessage.
        /// </summary>
        private static volatile StreamReader fenlenoStreamReader;
        /// <summary>
        /// Name of the inbound pipe. This process is the server on it and only reads from it.
        /// </summary>
        private static readonly String fromFenlenoGuiPipe = "toTalvoNo";
        /// <summary>
        /// Name of the outbound pipe. This process connects to it as a client to write each reply.
        /// </summary>
        private static readonly String toFenlenoGuiPipe = "toFenlenoNativeLibrary";

        /// <summary>
        /// Maps a device identifier to the resource object built by the last Scan. Scan clears it
        /// before rebuilding, so any identifier not found in the latest scan makes HandleIndividual
        /// throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<String, Resource> resourceMaps;
        /// <summary>
        /// Shared by every method for logging. It must be set by a StartServer overload before any
        /// other method runs.
        /// </summary>
        private static EventLog _eventLog1;


        /// <summary>
        /// Starts and maintains the client/server connectivity
        /// </summary>
        public static void StartServer()
        {
            // Writes to the Application log on the local machine ("."), using TalvoNo as the entry
            // source.
            _eventLog1 = new EventLog("Application", ".", "TalvoNo");
            // This async void call returns at its first await, so the timer below starts while the
            // first connection wait is still pending.
            StartFenlenoServerAsync();

            // Start listening to the fenleno connection every second.
            System.Timers.Timer timeScheduler = new System.Timers.Timer();
            // Ticks arrive on pool threads once per second, and a slow tick does not delay the
            // next one. OnFenlenoTimer's TryEnter calls are what keep ticks from working at the
            // same time.
            timeScheduler.Interval = 1000;
            timeScheduler.Elapsed += OnFenlenoTimer;
            timeScheduler.Start();

            // Must exist before the Scan below, which clears it before filling it.
            resourceMaps = new Dictionary<string, Resource>();

            // The initial scan fills resourceMaps so that individual requests can resolve
            // identifiers before any client asks for a rescan. Its result is not sent anywhere.
            Scan(new RequestPayload());
        }

        /// <summary>
        /// Same start-up sequence as the parameterless overload, except that it logs to the
        /// caller's EventLog instead of creating one.
        /// </summary>
        public static void StartServer(EventLog eventLog)
        {
            _eventLog1 = eventLog;
            StartFenlenoServerAsync();

            // Start listening to the fenleno connection every second.
            System.Timers.Timer timeScheduler = new System.Timers.Timer();
            timeScheduler.Interval = 1000;
            timeScheduler.Elapsed += OnFenlenoTimer;
            timeScheduler.Start();

            resourceMaps = new Dictionary<string, Resource>();

            Scan(new RequestPayload());
        }

        //Attempted to use this async way so that we don't block the current thread when we don't get a connection.
        protected static async void StartFenlenoServerAsync()
        {
            // Used only to tag log lines, so interleaved output from timer, pool and continuation
            // threads can be told apart.
            int threadID = Thread.CurrentThread.ManagedThreadId;
            Console.WriteLine(String.Format("Thread {0} | Waiting for Fenleno connection...", threadID));
            _eventLog1.WriteEntry(String.Format("Thread {0} | Waiting for Fenleno connection...", threadID));

            // Raised before the pipe exists, so a tick that runs during the wait skips the branch
            // that would create a second server.
            lock (awaitingFenlenoGuiConnectionLock)
            {
                awaitingFenlenoGuiConnection = true;
            }

            //NetworkService was preventing us from running so I added this here.
            PipeSecurity ps = new PipeSecurity();
            // Authenticated Users, that is, any account that has signed in.
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            // Grants that group read and write access to the pipe, so a client running under a
            // different account than this process can open it.
            ps.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));

            // The arguments are: inbound only, at most one instance, byte stream, asynchronous
            // I/O, and zero for both buffer sizes. The security object is applied only on Windows
            // NT platforms and is null elsewhere. Because only one instance is allowed, the
            // previous stream must be disposed before another server with this name is created.
            fenlenoPipeServerStream = new NamedPipeServerStream(fromFenlenoGuiPipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, Environment.OSVersion.Platform == PlatformID.Win32NT ? ps : null);

            // Control returns to StartServer here, and the rest of the method runs as a
            // continuation once a client connects. Being async void, nothing thrown from here on
            // reaches StartServer.
            await fenlenoPipeServerStream.WaitForConnectionAsync();

            lock (awaitingFenlenoGuiConnectionLock)
            {
                // Cleared once a client is attached, so the timer's read branch, which needs
                // IsConnected, takes over from here.
                awaitingFenlenoGuiConnection = false;
            }

            Console.WriteLine(String.Format("Thread {0} | Fenleno connected.", threadID));
            _eventLog1.WriteEntry(String.Format("Thread {0} | Fenleno connected.", threadID));
        }
        /// <summary>
        /// Blocking twin of StartFenlenoServerAsync, called from OnFenlenoTimer while that tick
        /// holds both locks. The lock statements inside re-enter a monitor this thread already
        /// owns, which Monitor allows. Until a client connects, every other tick fails its TryEnter
        /// and returns.
        /// </summary>
        protected static void StartFenlenoServer()
        {
            int threadID = Thread.CurrentThread.ManagedThreadId;
            Console.WriteLine(String.Format("Thread {0} | Waiting for Fenleno connection...", threadID));
            _eventLog1.WriteEntry(String.Format("Thread {0} | Waiting for Fenleno connection...", threadID));

            lock (awaitingFenlenoGuiConnectionLock)
            {
                awaitingFenlenoGuiConnection = true;
            }

            //NetworkService was preventing us from running so I added this here.
            PipeSecurity ps = new PipeSecurity();
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            ps.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            
            fenlenoPipeServerStream = new NamedPipeServerStream(fromFenlenoGuiPipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, Environment.OSVersion.Platform == PlatformID.Win32NT ? ps : null);

            // Blocks the timer thread until a client connects.
            fenlenoPipeServerStream.WaitForConnection();

            lock (awaitingFenlenoGuiConnectionLock)
            {
                awaitingFenlenoGuiConnection = false;
            }

            Console.WriteLine(String.Format("Thread {0} | Fenleno connected.", threadID));
            _eventLog1.WriteEntry(String.Format("Thread {0} | Fenleno connected.", threadID));
        }

        /// <summary>
        /// On each tick, reads one message if a client is connected and no read is running.
        /// Otherwise, if no wait is pending and no read is running, it opens a new server and
        /// blocks until a client connects. After a read has closed the stream, both flags are
        /// false, so a tick that finds the stream not connected falls into the second branch.
        /// </summary>
        public static void OnFenlenoTimer(object sender, ElapsedEventArgs args)
        {
            int threadID = Thread.CurrentThread.ManagedThreadId;

            //We must do this lock stuff to make sure that pipes are ready to be used
            if (Monitor.TryEnter(awaitingFenlenoGuiConnectionLock, TimeSpan.FromSeconds(1)))
            {
                // Held on top of the outer lock. ReadFenlenoMessage later locks this same object
                // again on this thread, which Monitor permits because it is re-entrant.
                if (Monitor.TryEnter(readingFromFenlenoGuiLock, TimeSpan.FromSeconds(1)))
                {
                    try
                    {
                        // Because this tick owns readingFromFenlenoGuiLock, no other tick can be
                        // inside ReadFenlenoMessage at this point.
                        if (fenlenoPipeServerStream.IsConnected && !readingFromFenlenoGui)
                        {
                            Console.WriteLine(String.Format("\nThread {0} | Client reading from Fenleno", threadID));
                            _eventLog1.WriteEntry(String.Format("\nThread {0} | Client reading from Fenleno", threadID));
                            // Runs on this timer thread while both locks are held. It blocks in
                            // ReadLine until the client sends a line or closes its end.
                            ReadFenlenoMessage();
                        }
                        else if(!awaitingFenlenoGuiConnection && !readingFromFenlenoGui)
                        {
                            Console.WriteLine(String.Format("Thread {0} | Not connected to server yet!", threadID));
                            _eventLog1.WriteEntry(String.Format("Thread {0} | Not connected to server yet!", threadID));
                            // Blocks this tick until a client connects. The next tick that gets
                            // the locks then takes the read branch.
                            StartFenlenoServer();
                        }
                            
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(String.Format("Thread {0} | OnFenlenoTimer error. {1}", threadID, e));
                        _eventLog1.WriteEntry(String.Format("Thread {0} | OnFenlenoTimer error. {1}", threadID, e));
                    }
                    //Just to make sure it gets released, we must do it  twice due to the previous check.
                    finally
                    {
                        Monitor.Exit(readingFromFenlenoGuiLock);
                        Monitor.Exit(awaitingFenlenoGuiConnectionLock);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one line from the current connection, queues it for RequestHandler, then closes
        /// the reader and the pipe. Closing after every message is what lets the timer create a
        /// fresh server, since only one instance may exist. The reply does not use this connection;
        /// it goes out on the separate outbound pipe.
        /// </summary>
        public static void ReadFenlenoMessage()
        {
            int threadID = Thread.CurrentThread.ManagedThreadId;

            // Re-entrant when called from OnFenlenoTimer, which already holds this lock on the
            // same thread.
            lock (readingFromFenlenoGuiLock)
            {
                readingFromFenlenoGui = true;
            }

            try
            {
                // By default StreamReader owns the stream, so closing the reader also closes the
                // pipe.
                fenlenoStreamReader = new StreamReader(fenlenoPipeServerStream);

                //read call from fenleno. It is blocked until it reads the input.
                String message = fenlenoStreamReader.ReadLine();

                //Process message (if neccesary).
                if (message != null)
                {
                    Console.WriteLine(String.Format("Thread {0} | Received from Fenleno: {1}", threadID, message));
                    _eventLog1.WriteEntry(String.Format("Thread {0} | Received from Fenleno: {1}", threadID, message));

                    // Hands the request to a pool thread so this method can close the pipe and the
                    // timer can accept the next client while the device work runs. A null line
                    // means the client closed its end without sending anything; in that case
                    // nothing is queued.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(RequestHandler), message);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Thread {0} | Exception in ReadFenlenoMessage: {1}", threadID, e));
                _eventLog1.WriteEntry(String.Format("Thread {0} | Exception in ReadFenlenoMessage: {1}", threadID, e));
            }
            finally
            {
                //Close the current stream.
                fenlenoStreamReader.Close();
                // Releases the reader first. The Close and Dispose calls on the pipe below then
                // act on a stream that the reader has already closed.
                fenlenoStreamReader.Dispose();
                //Close the connection
                fenlenoPipeServerStream.Close();
                fenlenoPipeServerStream.Dispose();

                lock(readingFromFenlenoGuiLock)
                {
                    // Cleared in finally so that a failed read still lets later ticks start a new
                    // server.
                    readingFromFenlenoGui = false;
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread with the raw line as its state. It deserializes the request and
        /// sends "Scan" to a full rescan and any other actionId to HandleIndividual. The serialized
        /// result is sent back through ConnectToPipeAndSendArgs. Any exception, including invalid
        /// JSON or a literal null request, is logged and produces no reply.
        /// </summary>
        public static void RequestHandler(object stateInfo)
        {
            string message = (string)stateInfo;
            int threadID = Thread.CurrentThread.ManagedThreadId;
            Console.WriteLine("MESSAGE BEFORE DECODE \n **** \n " + message + " \n ****");
            _eventLog1.WriteEntry("MESSAGE BEFORE DECODE \n **** \n " + message + " \n ****");

            try
            {
                //Deserialize the object and determine what to do with it.
                RequestPayload request = JsonConvert.DeserializeObject<RequestPayload>(message);

                //Scan device
                if (request.actionId == "Scan")
                {
                    // A rescan also rebuilds resourceMaps, so later individual requests see the
                    // current set of devices.
                    ScanPayload result = Scan(request);

                    String returnMessage = JsonConvert.SerializeObject(result);

                    Console.WriteLine("Message being passed back " + returnMessage);
                    // An async void call that returns at its first await, so this handler ends
                    // before the reply is written. Errors during sending are never seen here.
                    ConnectToPipeAndSendArgs(returnMessage);
                } else
                {
                    // Used for every actionId other than "Scan", including unknown ones. For an
                    // unknown actionId, HandleIndividual returns a payload with no payloadId and
                    // empty args.
                    ReturnPayload result = HandleIndividual(request);

                    String returnMessage = JsonConvert.SerializeObject(result);

                    Console.WriteLine("Message being passed back " + returnMessage);
                    ConnectToPipeAndSendArgs(returnMessage);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Thread {0} | Exception in RequestHandler: {1}", threadID, e));
                _eventLog1.WriteEntry(String.Format("Thread {0} | Exception in RequestHandler: {1}", threadID, e));
            }
        }

        /// <summary>
        /// Builds the reply for a scan. It creates one wire resource per identifier that DeviceApi
        /// reports, in the same order, each with its payloads and a list of actions built from the
        /// device's supported capabilities. Nothing here catches exceptions: if a device's data
        /// lacks an "interface" key, the exception ends the whole scan and reaches the caller.
        /// </summary>
        public static ScanPayload Scan(RequestPayload requestPayload)
        {
            Console.WriteLine("Performing the scan operation.");
            _eventLog1.WriteEntry("Performing the scan operation.");

            // Identifiers listed by the device API; each one becomes one entry in the reply.
            string[] identifiers = DeviceApi.Scan();

            // Cleared before rebuilding, so a device that has disappeared can no longer be
            // addressed by HandleIndividual.
            resourceMaps.Clear();
            ScanPayload scanPayload = new ScanPayload();
            // Echoed back so the client can match the reply to its request.
            scanPayload.operationId = requestPayload.operationId;
            // In this file, the alias Resource means the device-side TalvoNo.Resources type, while
            // MessageSchema.Resource is the serialized wire type built here.
            List<MessageSchema.Resource> resources = new List<MessageSchema.Resource>();

            foreach (string identifier in identifiers)
            {
                // The values are dynamic, so the == comparisons below are resolved at run time
                // against DeviceApi.DeviceInterface values.
                Dictionary<string, dynamic> deviceData = DeviceApi.GetDeviceData(identifier);

                MessageSchema.Resource resource = new MessageSchema.Resource();
                resource.resourceId = identifier;
                resource.actions = new List<ResourceAction>();
                resource.payloads = new List<ResourcePayload>();

                // These start empty. A USB hub or an unknown interface therefore gets no payloads
                // and only the always-added Erase and DeviceConfiguration actions, each with an
                // empty mode list.
                List<ResourcePayload> payloads = new List<ResourcePayload>();
                List<ResourceAction> actions = new List<ResourceAction>();
                List<Actions> supportedActions = new List<Actions>();

                //We only parse by the device interface.
                if (deviceData["interface"] == DeviceApi.DeviceInterface.ASMEDIA)
                {
                    Console.WriteLine("The device " + identifier + " is ASMEDIA");
                    _eventLog1.WriteEntry("The device " + identifier + " is ASMEDIA");
                    AsmediaResource device = new AsmediaResource(identifier, deviceData);
                    // Indexer assignment, so if an identifier repeats, the later device object
                    // replaces the earlier one in the cache.
                    resourceMaps[identifier] = device;
                    payloads = GetResourcePayload(device);
                    supportedActions = device.GetSupportedActions();
                }
                else if (deviceData["interface"] == DeviceApi.DeviceInterface.NVME)
                {
                    Console.WriteLine("The device " + identifier + " is NVME");
                    _eventLog1.WriteEntry("The device " + identifier + " is NVME");
                    NvmeResource device = new NvmeResource(identifier, deviceData);
                    resourceMaps[identifier] = device;
                    payloads = GetResourcePayload(device);
                    supportedActions = device.GetSupportedActions();
                }
                else if (deviceData["interface"] == DeviceApi.DeviceInterface.SATA)
                {
                    Console.WriteLine("The device " + identifier + " is SATA");
                    _eventLog1.WriteEntry("The device " + identifier + " is SATA");
                    SataResource device = new SataResource(identifier, deviceData);
                    resourceMaps[identifier] = device;
                    payloads = GetResourcePayload(device);
                    supportedActions = device.GetSupportedActions();
                }
                else if (deviceData["interface"] == DeviceApi.DeviceInterface.SCSI)
                {
                    Console.WriteLine("The device " + identifier + " is SCSI");
                    _eventLog1.WriteEntry("The device " + identifier + " is SCSI");
                    ScsiResource device = new ScsiResource(identifier, deviceData);
                    resourceMaps[identifier] = device;
                    payloads = GetResourcePayload(device);
                    supportedActions = device.GetSupportedActions();
                }
                else if (deviceData["interface"] == DeviceApi.DeviceInterface.USB_HUB)
                {
                    Console.WriteLine("The device " + identifier + " is USB_HUB");
                    _eventLog1.WriteEntry("The device " + identifier + " is USB_HUB");
                } else
                {
                    Console.WriteLine("The resource with id " + identifier + " is unknown.");
                    _eventLog1.WriteEntry("The resource with id " + identifier + " is unknown.");
                }

                Console.WriteLine("SUPPORTED_ACTIONS_DEBUG START FOR DEVICE: " + identifier);
                foreach (Actions a in supportedActions)
                {
                    // Resource.actions maps each Actions value to a printable name. It is used
                    // only for this console listing.
                    Console.WriteLine(Resource.actions[a] + "");
                }
                Console.WriteLine("\nSUPPORTED_ACTIONS_DEBUG END FOR DEVICE " + identifier);

                //Configure supported actions based on the output above.
                if (supportedActions.Contains(Actions.IDENTIFY_CONTROLLER) ||
                    supportedActions.Contains(Actions.IDENTIFY_NAMESPACE) ||
                    supportedActions.Contains(Actions.IDENTIFY_DEVICE) ||
                    supportedActions.Contains(Actions.INQUIRY_DEVICE))
                {
                    // Added only when at least one identify capability exists. Each capability
                    // adds one mode in a fixed order; for example, a device supporting
                    // IDENTIFY_CONTROLLER and IDENTIFY_NAMESPACE gets ["controller","namespace"].
                    // HandleIndividual accepts these same four strings.
                    ResourceAction action = new ResourceAction();
                    action.args = new Dictionary<string, object>();
                    List<string> modes = new List<string>();

                    action.actionId = "Identify";
                    if (supportedActions.Contains(Actions.IDENTIFY_CONTROLLER))
                    {
                        modes.Add("controller");
                    }
                    if (supportedActions.Contains(Actions.IDENTIFY_NAMESPACE))
                    {
                        modes.Add("namespace");
                    }
                    if (supportedActions.Contains(Actions.IDENTIFY_DEVICE))
                    {
                        modes.Add("sata");
                    }
                    if (supportedActions.Contains(Actions.INQUIRY_DEVICE))
                    {
                        modes.Add("scsi");
                    }

                    action.args["mode"] = modes;
                    actions.Add(action);
                }
                if (supportedActions.Contains(Actions.SELFTEST))
                {
                    ResourceAction action = new ResourceAction();
                    action.args = new Dictionary<string, object>();
                    action.actionId = "SelfTest";
                    List<string> modes = new List<string>();
                    // Offered modes are fixed as short and long for any device that reports
                    // SELFTEST; the device's capabilities do not change them.
                    modes.Add("short");
                    modes.Add("long");
                    action.args["mode"] = modes;
                    actions.Add(action);
                }
                if (supportedActions.Contains(Actions.MEDIA_SCAN))
                {
                    ResourceAction action = new ResourceAction();
                    action.args = new Dictionary<string, object>();
                    action.actionId = "MediaScan";
                    List<string> modes = new List<string>();
                    modes.Add("short");
                    modes.Add("long");
                    action.args["mode"] = modes;
                    actions.Add(action);
                }
                if (supportedActions.Contains(Actions.SMART))
                {
                    ResourceAction action = new ResourceAction();
                    // Takes no arguments, so args is left unset on this action.
                    action.actionId = "Smart";
                    actions.Add(action);
                }

                // Always added, even when no erase capability matches, in which case the client
                // receives an empty mode list. Modes follow the order of the checks below; for
                // example, SECURE_ERASE plus QUICK_WRITE_ZEROS yields
                // ["secure_erase","quick_write_zeros"].
                ResourceAction erase = new ResourceAction();
                erase.args = new Dictionary<string, object>();
                erase.actionId = "Erase";
                List<string> eraseModes = new List<string>();
                if (supportedActions.Contains(Actions.PSID_REVERT))
                {
                    eraseModes.Add("psid_revert");
                }
                if (supportedActions.Contains(Actions.SECURE_ERASE))
                {
                    eraseModes.Add("secure_erase");
                }
                if (supportedActions.Contains(Actions.SANITIZE_CRYPTO_ERASE))
                {
                    eraseModes.Add("sanitize_crypto");
                }
                if (supportedActions.Contains(Actions.SANITIZE_BLOCK_ERASE))
                {
                    eraseModes.Add("sanitize_block");
                }
                if (supportedActions.Contains(Actions.SANITIZE_OVERWRITE_ERASE))
                {
                    eraseModes.Add("sanitize_overwrite");
                }
                if (supportedActions.Contains(Actions.FORMAT_USER_ERASE))
                {
                    eraseModes.Add("format_user_erase");
                }
                if (supportedActions.Contains(Actions.FORMAT_CRYPTO_ERASE))
                {
                    eraseModes.Add("format_crypto_erase");
                }
                if (supportedActions.Contains(Actions.FULL_WRITE_ZEROS))
                {
                    eraseModes.Add("full_write_zeros");
                }
                if (supportedActions.Contains(Actions.QUICK_WRITE_ZEROS))
                {
                    eraseModes.Add("quick_write_zeros");
                }
                erase.args["mode"] = eraseModes;
                actions.Add(erase);

                // Also always added. It collects up to three configuration modes in the order
                // removal_policy, write_caching, advanced_power_management, and the list may be
                // empty.
                ResourceAction deviceConfiguration = new ResourceAction();
                deviceConfiguration.args = new Dictionary<string, object>();
                deviceConfiguration.actionId = "DeviceConfiguration";
                List<string> deviceConfigurationModes = new List<string>();
                if (supportedActions.Contains(Actions.REMOVAL_POLICY))
                {
                    deviceConfigurationModes.Add("removal_policy");
                }
                if (supportedActions.Contains(Actions.WRITE_CACHING))
                {
                    deviceConfigurationModes.Add("write_caching");
                }
                if (supportedActions.Contains(Actions.ADVANCED_POWER_MANAGEMENT))
                {
                    deviceConfigurationModes.Add("advanced_power_management");
                }
                deviceConfiguration.args["mode"] = deviceConfigurationModes;
                actions.Add(deviceConfiguration);


                // Replaces the empty lists assigned when the resource was created.
                resource.payloads = payloads;
                resource.actions = actions;

                resources.Add(resource);
            }
            scanPayload.resources = resources;

            return scanPayload;
        }

        /// <summary>
        /// Answers a request for a single device. It echoes operationId and actionId, and always
        /// marks the reply synchronous. It then fills a payload for Identify, Smart, DeviceArgs or
        /// Volumes from the cached resource. On any exception the reply is returned with payload
        /// left unset.
        /// </summary>
        public static ReturnPayload HandleIndividual(RequestPayload requestPayload)
        {
            ReturnPayload returnPayload = new ReturnPayload();
            returnPayload.operationId = requestPayload.operationId;
            returnPayload.actionId = requestPayload.actionId;
            returnPayload.asynchronous = false;
            String identifier = requestPayload.resourceId;

            try
            {
                // Throws KeyNotFoundException if the identifier was not in the last scan. That
                // case leaves returnPayload.payload unset.
                Resource resource = resourceMaps[identifier];
                ResourcePayload resourcePayload = new ResourcePayload();
                resourcePayload.args = new Dictionary<string, object>();

                //If reaching this operationID then we must already know the device.
                if (requestPayload.actionId == "Identify")
                {
                    // Dynamic values: a request without a "mode" key also throws
                    // KeyNotFoundException and lands in the same handler, which logs "Unknown
                    // identifier".
                    Dictionary<string, dynamic> args = requestPayload.args;

                    List<PayloadIdentifyField> identifyFields = new List<PayloadIdentifyField>();
                    // Controller and sata modes both use GetIdentify; only the payloadId tells
                    // them apart. A mode matching none of the four strings leaves payloadId unset
                    // and fields as an empty list.
                    if (args["mode"] == "controller" || args["mode"] == "sata")
                    {
                        if (args["mode"] == "controller")
                        {
                            resourcePayload.payloadId = "IdentifyNvmeControllerResult";
                        }
                        else
                        {
                            resourcePayload.payloadId = "IdentifySataResult";
                        }
                        identifyFields = GetIdentify(resource);
                    }
                    else if (args["mode"] == "namespace")
                    {
                        resourcePayload.payloadId = "IdentifyNvmeNamespaceResult";
                        identifyFields = GetIdentifyNamespace(resource);
                    }
                    else if (args["mode"] == "scsi")
                    {
                        resourcePayload.payloadId = "InquiryScsiResult";
                        identifyFields = GetIdentify(resource);
                    }

                    resourcePayload.args["fields"] = ObjectToDictionaryList(identifyFields);
                }
                else if (requestPayload.actionId == "Smart")
                { 
                    // Any resource that is neither NvmeResource nor ScsiResource is labelled
                    // AtaSmartResult, whatever its actual type.
                    if (resource is NvmeResource)
                    {
                        resourcePayload.payloadId = "NvmeSmartResult";
                    } else if (resource is ScsiResource)
                    {
                        resourcePayload.payloadId = "ScsiSmartResult";
                    } else
                    {
                        resourcePayload.payloadId = "AtaSmartResult";
                    }

                    Console.WriteLine("SMART_DEBUG getting smart data");

                    SmartResult smartResult = GetSmartArgs(resource);
                    // Replaces the args dictionary created above with the converted SMART result.
                    resourcePayload.args = ObjectToDictionary(smartResult);
                }
                else if(requestPayload.actionId == "DeviceArgs")
                {
                    DeviceArgs deviceArgs = GetDeviceArgs(resource);
                    resourcePayload.payloadId = "DeviceArgs";
                    resourcePayload.args = ObjectToDictionary(deviceArgs);
                } else if(requestPayload.actionId == "Volumes")
                {
                    VolumeArgs volumeInfo = GetVolumeInfo(resource);
                    resourcePayload.payloadId = "VolumeArgs";
                    resourcePayload.args = ObjectToDictionary(volumeInfo);
                }

                returnPayload.payload = resourcePayload;
            }
            catch(KeyNotFoundException e)
            {
                Console.WriteLine("Unknown identifier in request");
            }
            catch(Exception e)
            {
                Console.WriteLine(String.Format("Unknown error. {0}", e));
            }

            return returnPayload;
        }

        /// <summary>
        /// Builds the payloads that Scan attaches to a device. NVMe, SATA and SCSI resources first
        /// get an identify payload, and NVMe resources also get a namespace payload. Every resource
        /// then gets SMART, volumes and device-args payloads, in that order. For example, a
        /// SataResource yields four entries: IdentifySataResult, AtaSmartResult, VolumeArgs and
        /// DeviceArgs. A resource matching none of the three types gets only the last three.
        /// </summary>
        public static List<ResourcePayload> GetResourcePayload(Resource device)
        {
            List<ResourcePayload> resourcePayloadList = new List<ResourcePayload>();

            if (device is NvmeResource || device is SataResource || device is ScsiResource)
            {
                ResourcePayload identifyPayload = new ResourcePayload();

                if (device is NvmeResource)
                {
                    identifyPayload.payloadId = "IdentifyNvmeControllerResult";
                } else if (device is SataResource)
                {
                    identifyPayload.payloadId = "IdentifySataResult";
                } else
                {
                    identifyPayload.payloadId = "InquiryScsiResult";
                }
                // Failures inside GetIdentify are logged there and produce an empty or partial
                // list, so the payload is still added.
                List<PayloadIdentifyField> identifyData = GetIdentify(device);
                identifyPayload.args = new Dictionary<string, object>();
                //All of the payload args will be key, value pairs, where value can be more key, value pairs.
                //The dictionary will be key, object.
                identifyPayload.args["fields"] = ObjectToDictionaryList(identifyData);

                resourcePayloadList.Add(identifyPayload);
            }
            if (device is NvmeResource)
            {
                List<PayloadIdentifyField> identifyNamespaceData = GetIdentifyNamespace(device);
                ResourcePayload identifyNamespacePayload = new ResourcePayload();
                identifyNamespacePayload.payloadId = "IdentifyNvmeNamespaceResult";
                identifyNamespacePayload.args = new Dictionary<string, object>();
                //All of the payload args will be key, value pairs, where value can be more key, value pairs.
                //The dictionary will be key, object.
                identifyNamespacePayload.args["fields"] = ObjectToDictionaryList(identifyNamespaceData);

                resourcePayloadList.Add(identifyNamespacePayload);
            }

            Console.WriteLine("SMART_DEBUG getting resource payload!");

            // Never throws for device errors; GetSmartArgs logs them and returns a result whose
            // attributes may be unset.
            SmartResult smartArgs = GetSmartArgs(device);
            Console.WriteLine(ObjectToDictionary(smartArgs));

            ResourcePayload smartPayload = new ResourcePayload();
            smartPayload.args = new Dictionary<string, object>();
            if (device is NvmeResource)
            {
                smartPayload.payloadId = "NvmeSmartResult";
            }
            else if (device is ScsiResource)
            {
                smartPayload.payloadId = "ScsiSmartResult";
            } else
            {
                smartPayload.payloadId = "AtaSmartResult";
            }
            smartPayload.args = ObjectToDictionary(smartArgs);
            resourcePayloadList.Add(smartPayload);


            // On failure the volume list may be empty or partial, but the payload is still added.
            VolumeArgs volumeArgs = GetVolumeInfo(device);
            ResourcePayload volumesPayload = new ResourcePayload();
            volumesPayload.payloadId = "VolumeArgs";
            volumesPayload.args = new Dictionary<string, object>();
            volumesPayload.args = ObjectToDictionary(volumeArgs);
            resourcePayloadList.Add(volumesPayload);

            //Register Device Args Payload

            DeviceArgs deviceArgs = GetDeviceArgs(device);
            ResourcePayload deviceArgsPayload = new ResourcePayload();
            deviceArgsPayload.payloadId = "DeviceArgs";
            deviceArgsPayload.args = new Dictionary<string, object>();
            deviceArgsPayload.args = ObjectToDictionary(deviceArgs);
            resourcePayloadList.Add(deviceArgsPayload);

            return resourcePayloadList;
        }

        /// <summary>
        /// Round-trips the object through JSON, so the payload holds data in the same shape it will
        /// later be serialized in. Json.NET serializes each object's runtime type, so subclass
        /// fields are kept. For example, SATA SMART attributes keep their threshold and normalized
        /// values. Nested objects come back as JSON objects, not the original types, and a null
        /// argument yields null.
        /// </summary>
        public static Dictionary<string, object> ObjectToDictionary(object obj)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(obj));
        }

        public static List<Dictionary<string, object>> ObjectToDictionaryList(object obj)
        {
            // Same round trip for a value that serializes to a JSON array. Anything that
            // serializes as a single object makes deserialization throw.
            return JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(JsonConvert.SerializeObject(obj));
        }

        /// <summary>
        /// Copies path, description and value from each device identify record into the wire type.
        /// If enumeration throws part-way, the error is logged and the fields collected so far are
        /// returned.
        /// </summary>
        public static List<PayloadIdentifyField> GetIdentify(Resource device)
        {
            List<PayloadIdentifyField> identifyData = new List<PayloadIdentifyField>();

            try
            {
                foreach (IdentifyData idata in device.GetIdentify())
                {
                    PayloadIdentifyField field = new PayloadIdentifyField();
                    field.path = idata.path;
                    field.description = idata.description;
                    field.value = idata.value;
                    identifyData.Add(field);
                }
            } catch (Exception e)
            {
                Console.WriteLine(String.Format("Failed to get Identify data for resource {0}. {1}", device.Identifier, e));
                _eventLog1.WriteEntry(String.Format("Failed to get Identify data for resource {0}. {1}", device.Identifier, e));
            }

            return identifyData;
        }

        /// <summary>
        /// Returns an empty list for any resource that is neither NvmeResource nor AsmediaResource.
        /// It keeps a partial list if enumeration fails part-way.
        /// </summary>
        public static List<PayloadIdentifyField> GetIdentifyNamespace(Resource device)
        {
            List<PayloadIdentifyField> identifyNamespaceData = new List<PayloadIdentifyField>();
            try
            {
                if (device is NvmeResource || device is AsmediaResource)
                {
                    foreach (IdentifyData idata in device.GetIdentifyNamespace())
                    {
                        PayloadIdentifyField field = new PayloadIdentifyField();
                        field.path = idata.path;
                        field.description = idata.description;
                        field.value = idata.value;
                        identifyNamespaceData.Add(field);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Failed to get Identify namespace data for resource {0}. {1}", device.Identifier, e));
                _eventLog1.WriteEntry(String.Format("Failed to get Identify namespace data for resource {0}. {1}", device.Identifier, e));
            }

            return identifyNamespaceData;
        }

        /// <summary>
        /// Gathers summary fields for a device: boot-drive status, interface family, media type,
        /// identity strings, cache settings and controller details. An exception stops filling, so
        /// fields after the failing call keep their defaults; for example, if IsBootDrive throws,
        /// every field stays at its default.
        /// </summary>
        public static DeviceArgs GetDeviceArgs(Resource device)
        {
            DeviceArgs deviceArgs = new DeviceArgs();

            try
            {
                deviceArgs.isBootDrive = DeviceApi.IsBootDrive(device.Identifier);

                // Asmedia resources are reported with the nvme interface family.
                if (device is NvmeResource || device is AsmediaResource)
                {
                    deviceArgs.deviceInterface = "nvme";
                }
                else if (device is ScsiResource)
                {
                    deviceArgs.deviceInterface = "scsi";
                }
                else
                {
                    deviceArgs.deviceInterface = "ata";
                }

                // Any MediaType other than exactly "ssd", including null, is reported as "hdd".
                if (device.MediaType == "ssd")
                {
                    deviceArgs.type = "ssd";
                }
                else
                {
                    deviceArgs.type = "hdd";
                }

                deviceArgs.model = device.ModelNumber;
                deviceArgs.firmware = device.Firmware;
                deviceArgs.serial = device.SerialNumber;
                deviceArgs.isRaid = device.IsRaid;
                deviceArgs.isUsb = device.IsUsb;
                deviceArgs.vidpid = device.VidPid;

                deviceArgs.enableWriteCaching = DeviceApi.GetWriteCaching(device.Identifier);
                deviceArgs.disableWriteCacheBufferFlushing = DeviceApi.GetWriteCacheBufferFlushingDisabled(device.Identifier);

                deviceArgs.controllerInfo = DeviceApi.GetControllerInfo(device.Identifier);
                deviceArgs.ieeeOui = device.IEEE_OUI;
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Failed to get device args data for resource {0}. {1}", device.Identifier, e));
                _eventLog1.WriteEntry(String.Format("Failed to get device args data for resource {0}. {1}", device.Identifier, e));
            }

            return deviceArgs;
        }

        /// <summary>
        /// Builds a SMART result from the device's attributes. SATA devices also get the
        /// life-remaining id and the threshold-exceeded flag, while NVMe and SCSI devices give only
        /// name and value pairs. Other resource types get an empty attribute list.
        /// </summary>
        public static SmartResult GetSmartArgs(Resource device)
        {
            SmartResult smartResult = new SmartResult();
            // Set before the try block, so non-SATA devices and failed reads report 0.
            smartResult.lifeRemainingId = 0;

            try
            {
                // Attached to the result only after every attribute is converted. If anything
                // throws, the result keeps its default attributes instead of a partial list.
                List<PayloadSmartAttribute> smartAttributes = new List<PayloadSmartAttribute>();

                if (device is SataResource)
                {
                    SataResource sataDevice = (device as SataResource);
                    List<YadlSata.SmartDataAttributes> sdataList = sataDevice.GetSmartData();
                    smartResult.lifeRemainingId = sataDevice.LifeRemainingId;
                    smartResult.smartReturnThresholdExceeded = sataDevice.SmartReturnThresholdExceeded;
                    Console.WriteLine("SMART_ATTRIBUTE_DEBUG START");
                    Console.WriteLine(String.Format("Smart attribute lifeRemainingId: {0}", smartResult.lifeRemainingId));
                    foreach (YadlSata.SmartDataAttributes sdata  in sdataList)
                    {
                        //Add this to an array of payload smart attributes and then add to the payload and return.
                        PayloadSataSmartAttribute attribute = new PayloadSataSmartAttribute();

                        attribute.health = sdata.health;
                        attribute.name = sdata.name;
                        attribute.value = sdata.value;
                        attribute.threshold = sdata.threshold;
                        attribute.id = sdata.id;
                        attribute.normalizedValue = (int)sdata.valueNormalized;
                        attribute.worstValue = (int)sdata.worstNormalized;

                        Console.WriteLine("Smart attribute health: " + attribute.health);
                        Console.WriteLine("Smart attribute name: " + attribute.name);
                        Console.WriteLine("Smart attribute value: " + attribute.value);
                        Console.WriteLine("Smart attribute threshold: " + attribute.threshold);
                        Console.WriteLine(String.Format("Smart attribute id: {0}", attribute.id));
                        Console.WriteLine(String.Format("Smart attribute normalizedValue: {0}", attribute.normalizedValue));
                        Console.WriteLine(String.Format("Smart attribute worstValue: {0}", attribute.worstValue));

                        smartAttributes.Add(attribute);
                    }
                    Console.WriteLine("SMART_ATTRIBUTE_DEBUG END");
                }
                else if (device is NvmeResource)
                {
                    NvmeResource nvmeDevice = (device as NvmeResource);

                    List<YadlNvme.SmartDataAttributes> sdataList = nvmeDevice.GetSmartData();
                    foreach (YadlNvme.SmartDataAttributes sdata in sdataList)
                    {
                        //Add this to an array of payload smart attributes and then add to the payload and return.
                        PayloadSmartAttribute attribute = new PayloadSmartAttribute();

                        attribute.name = sdata.name;
                        attribute.value = sdata.value;
                        smartAttributes.Add(attribute);
                    }

                }
                else if (device is ScsiResource)
                {
                    ScsiResource scsiDevice = (device as ScsiResource);

                    List<YadlScsi.SmartDataAttributes> sdataList = scsiDevice.GetSmartData();
                    foreach (YadlScsi.SmartDataAttributes sdata in sdataList)
                    {
                        //Add this to an array of payload smart attributes and then add to the payload and return.
                        PayloadSmartAttribute attribute = new PayloadSmartAttribute();

                        attribute.name = sdata.name;
                        attribute.value = sdata.value;
                        smartAttributes.Add(attribute);
                    }

                }
                smartResult.attributes = smartAttributes;
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Failed to get SMART data for resource {0}. {1}", device.Identifier, e));
                _eventLog1.WriteEntry(String.Format("Failed to get SMART data for resource {0}. {1}", device.Identifier, e));
            }

            return smartResult;
        }

        /// <summary>
        /// Converts the volumes found on a device into the wire type, mapping totalSpace to
        /// capacity, letter to driveLetter, label to name and usedSpace to used.
        /// </summary>
        public static VolumeArgs GetVolumeInfo(Resource device)
        {
            VolumeArgs volumeArgs = new VolumeArgs();
            List<MessageSchema.VolumeInfo> volumes = new List<MessageSchema.VolumeInfo>();

            try
            {
                List<VolumeInfo> volumeInfo = VolumeHelper.GetVolumeInformation(device.Identifier);
                foreach (VolumeInfo v in volumeInfo)
                {
                    MessageSchema.VolumeInfo vinfo = new MessageSchema.VolumeInfo();
                    vinfo.capacity = v.totalSpace;
                    vinfo.driveLetter = v.letter;
                    vinfo.name = v.label;
                    vinfo.used = v.usedSpace;
                    volumes.Add(vinfo);
                }
                volumeArgs.volumes = volumes;
            }
            catch (Exception e)
            {
                // Assigned here too, so a failure still yields a list holding any volumes
                // converted before the exception, never an unset list.
                volumeArgs.volumes = volumes;
                Console.WriteLine(String.Format("Failed to get volume data for resource {0}. {1}", device.Identifier, e));
                _eventLog1.WriteEntry(String.Format("Failed to get volume data for resource {0}. {1}", device.Identifier, e));
            }

            return volumeArgs;
        }

        /// <summary>
        /// Opens a new client connection to the outbound pipe for each reply and writes the message
        /// as one line. It then disposes the connection. The connect call has no timeout, so it
        /// waits until the GUI is listening on that pipe. Callers resume as soon as the first await
        /// is reached.
        /// </summary>
        public static async void ConnectToPipeAndSendArgs(String message)
        {
            int threadID = Thread.CurrentThread.ManagedThreadId;
            //Connect
            using (NamedPipeClientStream fenlenoPipeClientStream = new NamedPipeClientStream(".", toFenlenoGuiPipe, PipeDirection.Out))
            {
                Console.WriteLine(String.Format("Thread {0} | Waiting for Fenleno connection!", threadID));
                _eventLog1.WriteEntry(String.Format("Thread {0} | Waiting for Fenleno connection!", threadID));

                // Only the write below is inside the try block; this wait is not.
                await fenlenoPipeClientStream.ConnectAsync();

                Console.WriteLine(String.Format("Thread {0} | Connected to Fenleno", threadID));
                _eventLog1.WriteEntry(String.Format("Thread {0} | Connected to Fenleno", threadID));

                try
                {
                    // Disposing the writer also closes the pipe client stream, before the outer
                    // using disposes it.
                    using (StreamWriter clientStreamWriter = new StreamWriter(fenlenoPipeClientStream))
                    {
                        // Makes WriteLine push the line into the pipe immediately, rather than
                        // waiting for the writer to be disposed.
                        clientStreamWriter.AutoFlush = true;

                        clientStreamWriter.WriteLine(message);

                        Console.WriteLine(String.Format("Thread {0} | DONE TALKING TO FENLENO!", threadID));
                        _eventLog1.WriteEntry(String.Format("Thread {0} | DONE TALKING TO FENLENO!", threadID));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(String.Format("Thread {0} | Exception was thrown attempting to connect to Fenleno. {1}", threadID, e.Message));
                    _eventLog1.WriteEntry(String.Format("Thread {0} | Exception was thrown attempting to connect to Fenleno. {1}", threadID, e.Message));
                }
            }
        }
    }

}
