/*
 * Abstract base for plugin and workflow context objects that hold the organization service, the
 * tracing service, per-product settings and a log buffer. Static factories build a concrete
 * subclass by reflection, choosing the public constructor that takes the host object and a product
 * name. They then set the configuration flag and log an initialisation line. Information and Error
 * write through Log_ to the tracing service and to debugBuffer, but only while InitDebugIsEnabled
 * is true. Settings are cached per lower-cased product name, and DefaultSettings is built lazily
 * on first use.
 */
namespace Storage.CrmDataProvider.PluginBase {
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Storage.CrmDataProvider.PerfectCoding;
    using System;
    using System.Activities;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text;
    using System.Threading;


    public abstract class ContextManagement {
        public delegate void EmptyContextEvent(ContextManagement source);
        /// <summary>
        /// Static, so one handler list is shared by every instance and thread; the accessors below
        /// change it without a lock.
        /// </summary>
        private static EmptyContextEvent _Event;
        public static event EmptyContextEvent OnEmptyContext {
            add {
                EmptyContextEvent d;
                EmptyContextEvent c = _Event;

                // Reads the current list, builds a new one with the handler added, and stores it
                // only if the field still holds what was read; e.g. when another thread subscribes
                // in between, CompareExchange returns that thread's list, which differs from d,
                // and the loop combines again from it.
                do {
                    d = c;
                    EmptyContextEvent e = (EmptyContextEvent)Delegate.Combine(d, value);
                    c = Interlocked.CompareExchange(ref _Event,e, d);
                }
                while(c != d);
            }

            remove {
                EmptyContextEvent d;
                EmptyContextEvent c = _Event;
                do {
                    d = c;
                    // Delegate.Remove leaves the list unchanged for a handler that is not
                    // subscribed and gives null when the last one goes; the retry works as in add.
                    EmptyContextEvent e = (EmptyContextEvent)Delegate.Remove(d,value);
                    c = Interlocked.CompareExchange(ref _Event,e, d);
                }
                while(c != d);
            }
        }
        /// <summary>
        /// Separate from Debugger.eMsgType; Log_ writes its name, INF or ERR, into each line.
        /// </summary>
        public enum eMsgType : int {
            INF,
            ERR
        }
        #region Fields...

        /// <summary>
        /// Receives every line Log_ writes, in addition to the tracing service, so the collected
        /// output stays available without one.
        /// </summary>
        internal StringBuilder debugBuffer = new StringBuilder();
        private int maxTraceEntryLength = 200000;

        /// <summary>
        /// <para>PEFN: Service</para>
        /// </summary>
        private IOrganizationService service;

        /// <summary>
        /// <para>PEFN: TracingService</para>
        /// </summary>
        private ITracingService traceService;

        /// <summary>
        /// <para>PEFN: IsConfigurationPlugin</para>
        /// </summary>
        private bool isConfigurationPlugin = false;

        /// <summary>
        /// Copied into DefaultSettings when that object is first created; setting ProductName later
        /// does not change an already created DefaultSettings.
        /// </summary>
        private string prod_name = "Generic Plugin";

        /// <summary>
        /// <para>PEFN: InitDebug</para>
        /// </summary>
        private bool initDebug = true;

        /// <summary>
        /// Keyed by the lower-cased product name, so lookups ignore case.
        /// </summary>
        private Dictionary<string, PluginSettings> settings = new Dictionary<string, PluginSettings>();

        private PluginSettings defaultSettings;

        private string pluginName;

        #endregion Fields...

        #region Constructors...

        /// <summary>
        /// Subclasses are built by the factories through Type.GetConstructor, which finds only
        /// public instance constructors, so the matching constructor must be public.
        /// </summary>
        protected ContextManagement() {
        }

        #endregion Constructors...

        #region Public methods...

        #region Logging and Tracing

        /// <summary>
        /// <para>PEFN: InputParameter</para>
        /// </summary>
        public abstract T InputParameter<T>(string inParameterName);

        /// <summary>
        /// <para>PEFN: OutputParameter</para>
        /// </summary>
        public abstract T OutputParameter<T>(string inParameterName);

        /// <summary>
        /// <para>PEFN: ChangeOrganizationServiceUser</para>
        /// </summary>
        public abstract void ChangeOrganizationServiceUser(Nullable<Guid> inNewUserId);

        #endregion Logging and Tracing

        #endregion Public methods...

        #region Properties...

        /// <summary>
        /// <para>PEPRG: MaxTraceEntryLength</para>
        /// </summary>
        public int MaxTraceEntryLength {
            get { return this.maxTraceEntryLength; }
            set { this.maxTraceEntryLength = value; }
        }

        /// <summary>
        /// <para>PEPRG: Service</para>
        /// <para>PEPRS: IOrganizationService</para>
        /// </summary>
        public IOrganizationService Service {
            get { return this.service; }
            set { this.service = value; }
        }

        /// <summary>
        /// <para>PEPRG: TracingService</para>
        /// </summary>
        public ITracingService TracingService {
            get { return this.traceService; }
            set { this.traceService = value; }
        }

        /// <summary>
        /// <para>PEPRG: IsConfigurationPlugin</para>
        /// </summary>
        public bool IsConfigurationPlugin {
            get { return this.isConfigurationPlugin; }
            set { this.isConfigurationPlugin = value; }
        }

        /// <summary>
        /// Gets or sets the name of the product.
        /// </summary>
        /// <value>The name of the product.</value>
        public string ProductName {
            get {
                return this.prod_name;
            }
            set {
                this.prod_name = value;
            }
        }

        /// <summary>
        /// <para>PEPRG: InitDebugIsEnabled</para>
        /// </summary>
        public bool InitDebugIsEnabled {
            // The gate for Information and Error; while it is false those calls write nothing. It
            // defaults to true.
            get { return this.initDebug; }
            set { this.initDebug = value; }
        }

        /// <summary>
        /// <para>PEPRG: PluginName</para>
        /// </summary>
        public string PluginName {
            get { return this.pluginName; }
            set { this.pluginName = value; }
        }

        /// <summary>
        /// <para>PEPRG: DefaultSettings</para>
        /// </summary>
        public PluginSettings DefaultSettings {
            get {
                if (this.defaultSettings == null) {
                    this.defaultSettings = new PluginSettings(this);
                    this.defaultSettings.ProductName = this.ProductName;
                }
                return this.defaultSettings;
            }
        }

        /// <summary>
        /// <para>PEFN: Settings</para>
        /// </summary>
        public PluginSettings Settings(string inProductName, List<string> inFilter = null) {
            // The first call for a name decides the cached object: Settings("ABC", f1) followed by
            // Settings("abc", f2) returns one object with ProductName ABC and filter f1. A null
            // inProductName throws at ToLower.
            if (!this.settings.ContainsKey(inProductName.ToLower())) {
                this.settings.Add(inProductName.ToLower(),
                                  new PluginSettings(this) { ProductName = inProductName,
                                                             IncludedSettingNames = inFilter });
            }
            return this.settings[inProductName.ToLower()];
        }

        /// <summary>
        /// <para>PEPRG: Item</para>
        /// <para>PEPRS: string</para>
        /// </summary>
        public string this[string inSettingsName] {
            get {
                // Reads through DefaultSettings, creating it if needed.
                return this.DefaultSettings[inSettingsName];
            }
        }

        private void Log_(string inMethod, string inMsg, eMsgType inTyp)
        {
            try
            {
                // Builds the prefix: MSG, the timestamp, INF or ERR, then the method name
                // right-aligned in 25 columns; e.g. Run becomes 22 spaces plus Run, while names
                // longer than 25 stay whole.
                string _message = "MSG " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss:ffffff") + " " + inTyp.ToString() + " | " + inMethod.PadLeft(25) + "| ";

                // Each sink is optional, so a context without a tracing service still fills
                // debugBuffer.
                if (this.traceService != null)
                {
                    this.traceService.Trace(_message + inMsg);
                }

                if (this.debugBuffer != null)
                {
                    this.debugBuffer.AppendLine(_message + inMsg);
                }
            }
            catch (Exception ex)
            {
                // Errors inside logging, such as a null inMethod failing at PadLeft, are only
                // traced and never thrown, so a log call cannot break the caller.
                if (this.traceService != null)
                {
                    this.traceService.Trace("Trace-Fehler bei der Darstellung der Debug-Informationen: " + ex.Message);
                }
            }

            return;
        }

        public void Information(string inMsg)
        {
            if (this.InitDebugIsEnabled)
            {
                // Without a PluginName, the literal Missing PluginName fills the method column.
                this.Log_(this.PluginName ?? "Missing PluginName", inMsg, eMsgType.INF);
            }

            return;
        }

        public void Information(string inMethod, string inMsg)
        {
            if (this.InitDebugIsEnabled)
            {
                this.Log_(inMethod, inMsg, eMsgType.INF);
            }

            return;
        }

        public void Error(string inMsg, Exception ex)
        {
            if (this.InitDebugIsEnabled)
            {
                // Delegates to the three-argument overload, which checks InitDebugIsEnabled again.
                this.Error(this.PluginName ?? "Missing PluginName", inMsg, ex);
            }

            return;
        }

        public void Error(string inMethod, string inMsg, Exception ex)
        {
            if (this.InitDebugIsEnabled)
            {
                this.Log_(inMethod, inMsg, eMsgType.ERR);

                if (ex != null)
                {
                    // The layout for an exception is a header, the outermost stack trace, a
                    // separator, one line per message from the outermost to the innermost
                    // exception, and a closing separator; an exception with one inner exception
                    // thus yields two message lines. A never-thrown exception has a null
                    // StackTrace, which concatenates as empty.
                    this.Log_(inMethod, "INNER EXCEPTIONS:",        eMsgType.ERR);
                    this.Log_(inMethod, ex.StackTrace,              eMsgType.ERR);
                    this.Log_(inMethod, "-------------------",      eMsgType.ERR);

                    Exception exi = ex;

                    while (exi != null)
                    {
                        this.Log_(inMethod, exi.Message, eMsgType.ERR);
                        exi = exi.InnerException;
                    }

                    this.Log_(inMethod, "-------------------",      eMsgType.ERR);
                }
            }

            return;
        }

        public static T PluginManagementFactory<T>(CodeActivityContext inExecutionContext,string inProductName, bool inIsConfiguration) where T: ContextManagement {
            // Looks up a (CodeActivityContext, string) constructor on T; inIsConfiguration is set
            // on the created context.
            return PluginManagementFactory<T>(typeof(T).GetConstructor(new Type[] { typeof(CodeActivityContext),
                                                                                    typeof(string)}),
                                               new object[] { inExecutionContext, inProductName },
                                               inExecutionContext?.GetExtension<ITracingService>(), inIsConfiguration);
        }

        public static T PluginManagementFactory<T>(IServiceProvider inServiceProvider,string inProductName, bool inIsConfiguration) where T : ContextManagement {
            // GetService is called on inServiceProvider directly, so a null provider throws
            // NullReferenceException here, outside the helper's catch.
            return PluginManagementFactory<T>(typeof(T).GetConstructor(new Type[] { typeof(IServiceProvider),
                                                                                    typeof(string)}),
                                               new object[] { inServiceProvider, inProductName },
                                               (ITracingService)(inServiceProvider.GetService(typeof(ITracingService))), inIsConfiguration);
        }

        /// <summary>
        /// This path never has a tracing service, so constructor failures are rethrown without a
        /// trace line.
        /// </summary>
        public static T PluginManagementFactory<T>(IOrganizationService inServiceProvider,string inProductName, bool inIsConfiguration) where T : ContextManagement {
            return PluginManagementFactory<T>(typeof(T).GetConstructor(new Type[] { typeof(IOrganizationService),
                                                                                    typeof(string)}),
                                               new object[] { inServiceProvider, inProductName },
                                               (ITracingService)null, inIsConfiguration);
        }

        /// <summary>
        /// Returns null when T lacks the matching constructor; an exception of the constructor is
        /// traced and passed on.
        /// </summary>
        private static T PluginManagementFactory<T>(ConstructorInfo inConstructorInfo, object[] inConstructorArgv, ITracingService inTracingService, bool inIsConfiguration) where T : ContextManagement {
            if(inConstructorInfo != null){
                try{
                    T lret = default(T);

                    try {
                        // ConstructorInfo.Invoke wraps an exception thrown by the constructor in
                        // TargetInvocationException, which is what the outer catch lets through.
                        lret = (T)inConstructorInfo.Invoke(inConstructorArgv);
                    } catch ( Exception ex) {
                        if(inTracingService != null) {
                            inTracingService.Trace("PluginManagementFactory: Interner Fehler: " + ex.Message);
                        }
                        // Rethrown after tracing; the outer catch passes it on.
                        throw;
                    }

                    // Runs only after Invoke succeeded, so lret is a new instance here.
                    lret.IsConfigurationPlugin = inIsConfiguration;

                    // Logged through Information and so skipped when InitDebugIsEnabled is false;
                    // ToString gives the type name unless the subclass overrides it.
                    lret.Information("PluginManagementFactory: Plugin wird initialisiert: " + lret?.ToString());

                    return lret;
                }catch( TargetInvocationException ){
                    throw;
                }catch( Exception ){
                }
            }

            return default(T);
        }

        #endregion Public methods...
    }
}
