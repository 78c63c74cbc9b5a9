/*
 * Builds, per shop manager, a case-insensitive catalogue of module action processors and tags, and
 * sends actions, events and tags to it. The constructor loads the registry store and then calls
 * loadModules. That call drops every registration and rebuilds it from configured module types,
 * registered module files and registered tag files; modules fill the catalogue by calling back
 * into RegisterActionProcessor and RegisterTag from their Init. Disabled items stay in the
 * catalogue and are filtered out at each lookup by the registry store's enabled flag, so a state
 * change needs no reload. Event handlers are found by reflection on the modules' interfaces and
 * their outcomes are merged into one result, while resolved configured types and module IDs sit in
 * static caches shared by every manager in the process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.InShopModuleInterface;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.Configuration;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Modules;
using Quaretix.InShop.Modules.Configuration;
using StatLogger = Quaretix.InShop.Modules.StatLog.Logger;

namespace Quaretix.InShop.LayoutModule
{
    /// <summary>
    /// Loads the shop's modules and runs their actions, events and tags. Modules are the classes
    /// named in the configuration (section Shop.Modules, key Modules: type names separated by
    /// ';', each "Namespace.Type" or "Namespace.Type, Assembly") and those of module assemblies
    /// registered at run time (<see cref="RegisterModule"/>); tags also come from tag assemblies
    /// registered through the tag manager. One manager is made per shop manager; each module is
    /// instantiated and initialised per manager and registers its action processors and tags.
    /// Disabled actions and tags are kept in dbo.SMA_InShopModuleItemState.
    /// </summary>
    public class InShopModuleManager : IInShopModuleRegistrar
    {
        /// <summary>
        /// Module name passed with every error this class logs through the shop manager.
        /// </summary>
        private const string LogModuleName = "ModuleManager";

        /// <summary>
        /// Guards the static caches below, which every manager in the process shares; only their
        /// reads and writes are locked, and type resolution and the database query run outside the
        /// lock.
        /// </summary>
        private static readonly object _staticLock = new object();
        // configured value -> resolved module types
        private static string _configuredValue;
        /// <summary>
        /// Returned as is to callers, so loadModules copies it before adding module-file types to
        /// it.
        /// </summary>
        private static List<Type> _configuredTypes;
        // module name -> dbo.SMA_InShopModule.intIDModule
        private static Dictionary<string, int> _moduleIDs;

        private readonly DBEngine _dbEngine;
        private readonly ConfigManager _configManager;
        private readonly IBaseShopManager _shopManager;
        private readonly InShopModuleInfrastructure _infrastructure;

        /// <summary>
        /// Modules in load order, with configured types first and then module files; events reach
        /// the modules in this order.
        /// </summary>
        private readonly List<IInShopModule> _modules = new List<IInShopModule>();
        /// <summary>
        /// Holds every registered processor, enabled or not, because the enabled check happens on
        /// lookup; keys ignore case, so "Save" and "save" name the same action.
        /// </summary>
        private readonly Dictionary<string, IInShopModuleActionProcessor> _actions = new Dictionary<string, IInShopModuleActionProcessor>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IInShopTag> _tags = new Dictionary<string, IInShopTag>(StringComparer.OrdinalIgnoreCase);

        public InShopModuleManager(DBEngine dbEngine, CacheManager cacheManager, LogObject logObject, ConfigManager configManager, BusinessCore businessCore, InshopSessionState frontEndSession, IBaseShopManager shopManager, StatLogger statLogger)
        {
            _dbEngine = dbEngine;
            _configManager = configManager;
            _shopManager = shopManager;
            // One infrastructure object is made per manager and passed to every module's Init, on
            // each reload as well; outside an HTTP request it carries no session.
            _infrastructure = new InShopModuleInfrastructure(dbEngine, logObject, cacheManager, businessCore,
                HttpContext.Current != null ? HttpContext.Current.Session : null, shopManager, statLogger);

            try
            {
                // A failure to load the registry is only logged, so the manager still goes on to
                // load the configured modules.
                InShopModuleRegistryStore.EnsureLoaded(dbEngine);
            }
            catch (Exception ex)
            {
                logError(ex, "LoadRegistry");
            }
            loadModules();
        }

        /// <summary>When set, actions, events and tags are timed into this log.</summary>
        public TimeLogTree TimeLog { get; set; }

        #region Registration

        /// <summary>
        /// Adds an action processor (a later one of the same name replaces an earlier one).
        /// </summary>
        public void RegisterActionProcessor(IInShopModuleActionProcessor processor)
        {
            _actions[processor.ActionName] = processor;
        }

        /// <summary>
        /// Adds a tag (a later one of the same name replaces an earlier one).
        /// </summary>
        public void RegisterTag(IInShopTag tag)
        {
            // Tag files are registered after all modules in loadModules, so a tag from a tag file
            // replaces a module tag of the same name.
            _tags[tag.TagName] = tag;
        }

        /// <summary>
        /// Registers a module assembly file: its module classes are loaded now and by every later
        /// manager (the file is stored in the registry). False when the file does not exist,
        /// holds no module class or cannot be loaded.
        /// </summary>
        public bool RegisterModule(string moduleFileName)
        {
            try
            {
                // Made a full path, so the same file given relatively or absolutely is stored
                // under one name.
                string path = Path.GetFullPath(moduleFileName);
                if (!File.Exists(path))
                    return false;
                // Loads the file and lists its module classes; a file without any is rejected
                // before anything is stored.
                List<Type> types = InShopModuleRegistryStore.GetFileClasses(path, typeof(IInShopModule));
                if (types.Count == 0)
                    return false;
                // Stored as enabled before the reload, because loadModules reads the enabled
                // module files from the registry store and so picks the new file up.
                InShopModuleRegistryStore.SetItem(_dbEngine, InShopModuleRegistryStore.ItemModuleFile, path, true);
                loadModules();
                return true;
            }
            catch (Exception ex)
            {
                logError(ex, "RegisterModule");
                return false;
            }
        }

        /// <summary>
        /// Removes a registered module assembly file; its modules are no longer loaded. False when
        /// the file was not registered.
        /// </summary>
        public bool DeleteModule(string moduleFileName)
        {
            try
            {
                string path = Path.GetFullPath(moduleFileName);
                bool removed = InShopModuleRegistryStore.RemoveItem(_dbEngine, InShopModuleRegistryStore.ItemModuleFile, path);
                // The reload runs only when an entry was really removed; otherwise the current
                // modules stay as they are.
                if (removed)
                    loadModules();
                return removed;
            }
            catch (Exception ex)
            {
                logError(ex, "DeleteModule");
                return false;
            }
        }

        /// <summary>
        /// Enables or disables an action (stored); false when no module has the action.
        /// </summary>
        public bool SetActionState(string actionName, bool enabled)
        {
            // Registration in _actions counts here, not the current state, so a disabled action
            // can be enabled again through this method.
            if (actionName == null || !_actions.ContainsKey(actionName))
                return false;
            InShopModuleRegistryStore.SetItem(_dbEngine, InShopModuleRegistryStore.ItemAction, actionName, enabled);
            return true;
        }

        /// <summary>
        /// Enables or disables a tag (stored); false when no module or tag assembly has the tag.
        /// </summary>
        public bool SetTagState(string tagName, bool enabled)
        {
            // Tags from modules and from tag files are both in _tags, so either kind can be
            // switched.
            if (tagName == null || !_tags.ContainsKey(tagName))
                return false;
            InShopModuleRegistryStore.SetItem(_dbEngine, InShopModuleRegistryStore.ItemTag, tagName, enabled);
            return true;
        }

        /// <summary>
        /// The module's ID (dbo.SMA_InShopModule); 0 for an unknown name.
        /// </summary>
        public int GetModuleID(string moduleName)
        {
            if (string.IsNullOrEmpty(moduleName))
                return 0;
            // Read from the database on first use and then kept in the static cache; nothing in
            // this class refreshes it, so it lives as long as the process.
            Dictionary<string, int> ids = getModuleIDs();
            int id;
            if (ids.TryGetValue(moduleName, out id))
                return id;
            return 0;
        }

        #endregion

        #region Actions

        /// <summary>
        /// The enabled processor of the action; null when there is none.
        /// </summary>
        public IInShopModuleActionProcessor GetActionProcessor(string actionName)
        {
            IInShopModuleActionProcessor processor;
            // The dictionary also holds disabled processors, so the enabled flag is read from the
            // registry store on every call, under the processor's registered name.
            if (actionName != null
                && _actions.TryGetValue(actionName, out processor)
                && InShopModuleRegistryStore.IsEnabled(InShopModuleRegistryStore.ItemAction, processor.ActionName))
                return processor;
            return null;
        }

        /// <summary>
        /// Runs the action. Throws <see cref="EInShopModuleActionIsNotExists"/> for an unknown or
        /// disabled action and <see cref="EActionResultIsNull"/> when the processor gives no result.
        /// </summary>
        public InShopModuleActionProcessorResult ProcessAction(string actionName, InShopModuleParametersTable parameters)
        {
            IInShopModuleActionProcessor processor = GetActionProcessor(actionName);
            if (processor == null)
                throw new EInShopModuleActionIsNotExists(actionName);

            // The timing entry is stopped in finally, so a processor that throws still closes its
            // entry.
            string timeName = "Action-" + actionName;
            timeStart(timeName);
            try
            {
                // A null table becomes an empty one, so a processor always gets a table it can
                // read from.
                InShopModuleActionProcessorResult result = processor.ProcessAction(parameters ?? new InShopModuleParametersTable());
                if (result == null)
                    throw new EActionResultIsNull();
                return result;
            }
            finally
            {
                timeStop(timeName);
            }
        }

        /// <summary>
        /// Runs the action asynchronously (processors without an async form run synchronously).
        /// </summary>
        public async Task<InShopModuleActionProcessorResult> ProcessActionAsync(string actionName, InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            // Unlike ProcessAction, this path writes nothing to TimeLog.
            IInShopModuleActionProcessor processor = GetActionProcessor(actionName);
            if (processor == null)
                throw new EInShopModuleActionIsNotExists(actionName);

            // A processor without an async form runs synchronously on the calling thread, and its
            // result comes back through the returned task.
            IInShopModuleAsyncActionProcessor asyncProcessor = processor as IInShopModuleAsyncActionProcessor;
            InShopModuleActionProcessorResult result;
            if (asyncProcessor != null)
                result = await asyncProcessor.ProcessActionAsync(parameters ?? new InShopModuleParametersTable(), logger, abortable);
            else
                result = processor.ProcessAction(parameters ?? new InShopModuleParametersTable());
            if (result == null)
                throw new EActionResultIsNull();
            return result;
        }

        #endregion

        #region Events

        /// <summary>
        /// Raises the event on every module implementing an interface of the name (simple or
        /// full name, case-insensitive) that has a method of the event's name.
        /// </summary>
        public InShopModuleActionProcessorResult ProcessEvent(string interfaceName, object sender, string eventName, InshopEventArgs eventArgs)
        {
            // Matches an interface whose Name or FullName equals the text, ignoring case; for
            // example "IOrderEvents" and "Shop.Events.IOrderEvents" both select the same
            // interface.
            return processEvent(iface => interfaceMatches(iface, interfaceName), sender, eventName, eventArgs);
        }

        /// <summary>
        /// Raises the event on every module implementing the interface.
        /// </summary>
        public InShopModuleActionProcessorResult ProcessEvent(Type eventInterface, object sender, string eventName, InshopEventArgs eventArgs)
        {
            // IsAssignableFrom also accepts interfaces derived from eventInterface, and each
            // matching interface is searched for a method it declares under the event's name.
            return processEvent(iface => eventInterface != null && eventInterface.IsAssignableFrom(iface), sender, eventName, eventArgs);
        }

        public async Task<InShopModuleActionProcessorResult> ProcessEventAsync(string interfaceName, object sender, string eventName, InshopEventArgs eventArgs, ILogger logger, IAbortableAction abortable)
        {
            // Starts as a success; handlers can only turn it into a failure or add data to it.
            InShopModuleActionProcessorResult total = new InShopModuleActionProcessorResult(true, null);
            foreach (KeyValuePair<object, MethodInfo> handler in findEventHandlers(iface => interfaceMatches(iface, interfaceName), eventName))
            {
                try
                {
                    // Handlers run one after another, and a handler that returns a task is awaited
                    // before the next one starts.
                    object returned = handler.Value.Invoke(handler.Key, buildEventArguments(handler.Value, sender, eventArgs, logger, abortable));
                    Task task = returned as Task;
                    if (task != null)
                    {
                        await task;
                        // The awaited task's Result, when it has one, is merged just like a
                        // synchronous return value.
                        returned = getTaskResult(task);
                    }
                    mergeEventResult(total, returned);
                }
                catch (Exception ex)
                {
                    // A failing handler does not stop the others: its exception is recorded in the
                    // total and logged, and nothing is thrown to the caller.
                    mergeEventFailure(total, unwrap(ex), eventName);
                }
            }
            return total;
        }

        private InShopModuleActionProcessorResult processEvent(Func<Type, bool> interfaceFilter, object sender, string eventName, InshopEventArgs eventArgs)
        {
            // This synchronous path serves both ProcessEvent overloads and times the whole
            // dispatch under "Event-" plus the event name.
            string timeName = "Event-" + eventName;
            timeStart(timeName);
            try
            {
                InShopModuleActionProcessorResult total = new InShopModuleActionProcessorResult(true, null);
                foreach (KeyValuePair<object, MethodInfo> handler in findEventHandlers(interfaceFilter, eventName))
                {
                    try
                    {
                        object returned = handler.Value.Invoke(handler.Key, buildEventArguments(handler.Value, sender, eventArgs, null, null));
                        Task task = returned as Task;
                        if (task != null)
                        {
                            // Task-returning handlers are waited for by blocking this thread; here
                            // the logger and abortable parameters are always null.
                            task.GetAwaiter().GetResult();
                            returned = getTaskResult(task);
                        }
                        mergeEventResult(total, returned);
                    }
                    catch (Exception ex)
                    {
                        mergeEventFailure(total, unwrap(ex), eventName);
                    }
                }
                return total;
            }
            finally
            {
                timeStop(timeName);
            }
        }

        /// <summary>
        /// Returns (module, method) pairs in module order. From each interface that passes the
        /// filter only the first method matching the name (ignoring case) is taken, so of several
        /// overloads only one runs. A module with two matching interfaces that both declare the
        /// method gets two entries.
        /// </summary>
        private List<KeyValuePair<object, MethodInfo>> findEventHandlers(Func<Type, bool> interfaceFilter, string eventName)
        {
            List<KeyValuePair<object, MethodInfo>> handlers = new List<KeyValuePair<object, MethodInfo>>();
            // An empty event name finds no handler, so the event result stays a success.
            if (string.IsNullOrEmpty(eventName))
                return handlers;
            foreach (IInShopModule module in _modules)
            {
                foreach (Type iface in module.GetType().GetInterfaces())
                {
                    if (!interfaceFilter(iface))
                        continue;
                    // GetMethods on an interface lists only the methods that interface declares
                    // itself, not those of its base interfaces.
                    foreach (MethodInfo method in iface.GetMethods())
                    {
                        if (string.Equals(method.Name, eventName, StringComparison.OrdinalIgnoreCase))
                        {
                            handlers.Add(new KeyValuePair<object, MethodInfo>(module, method));
                            break;
                        }
                    }
                }
            }
            return handlers;
        }

        private static bool interfaceMatches(Type iface, string interfaceName)
        {
            // A null or empty name matches no interface.
            return !string.IsNullOrEmpty(interfaceName)
                && (string.Equals(iface.Name, interfaceName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(iface.FullName, interfaceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Fills the handler's parameters by type: event arguments, their parameter table, the
        /// logger, the abortable action; any other parameter gets the sender.
        /// </summary>
        private static object[] buildEventArguments(MethodInfo method, object sender, InshopEventArgs eventArgs, ILogger logger, IAbortableAction abortable)
        {
            ParameterInfo[] pars = method.GetParameters();
            object[] values = new object[pars.Length];
            // For example, a handler (object sender, ILogger log, int count) receives the sender,
            // the logger and 0, because the sender does not fit int and a value type gets its
            // default.
            for (int i = 0; i < pars.Length; i++)
            {
                Type type = pars[i].ParameterType;
                // Checked first: an EventArgs parameter gets the event arguments only when they
                // fit its type, otherwise null, and never the sender.
                if (typeof(EventArgs).IsAssignableFrom(type))
                    values[i] = (eventArgs != null && type.IsInstanceOfType(eventArgs)) ? eventArgs : null;
                else if (type == typeof(InShopModuleParametersTable))
                    values[i] = eventArgs != null ? eventArgs.Parameters : null;
                else if (type == typeof(ILogger))
                    values[i] = logger;
                else if (type == typeof(IAbortableAction))
                    values[i] = abortable;
                else if (sender == null || type.IsInstanceOfType(sender))
                    values[i] = sender;
                else
                    values[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            return values;
        }

        private static object getTaskResult(Task task)
        {
            // Read by reflection because the task's result type is only known at run time; a value
            // that is neither a result nor a bool is then ignored by mergeEventResult.
            PropertyInfo resultProperty = task.GetType().GetProperty("Result");
            return resultProperty != null ? resultProperty.GetValue(task, null) : null;
        }

        private static void mergeEventResult(InShopModuleActionProcessorResult total, object returned)
        {
            // Merging rules: any false result or false bool fails the total; ActionError, Error
            // and PageIdentifier keep the first value set, SystemMessage keeps the last non-null
            // one, and a later handler's ResultData entry overwrites an earlier one with the same
            // key. For example, handlers giving Error "a" and then "b" leave "a".
            InShopModuleActionProcessorResult result = returned as InShopModuleActionProcessorResult;
            if (result == null)
            {
                if (returned is bool && !(bool)returned)
                    total.Result = false;
                return;
            }
            if (!result.Result)
                total.Result = false;
            if (total.ActionError == null)
                total.ActionError = result.ActionError;
            if (string.IsNullOrEmpty(total.Error))
                total.Error = result.Error;
            if (result.SystemMessage != null)
                total.SystemMessage = result.SystemMessage;
            foreach (System.Collections.DictionaryEntry entry in result.ResultData)
                total.ResultData[entry.Key] = entry.Value;
            if (total.PageIdentifier == null)
                total.PageIdentifier = result.PageIdentifier;
        }

        private void mergeEventFailure(InShopModuleActionProcessorResult total, Exception ex, string eventName)
        {
            // ActionError and Error follow the same first-wins rule as in mergeEventResult, and
            // the exception is also logged under "Event-" plus the event name.
            total.Result = false;
            if (total.ActionError == null)
                total.ActionError = new Error(ex, null, null);
            if (string.IsNullOrEmpty(total.Error))
                total.Error = ex.Message;
            logError(ex, "Event-" + eventName);
        }

        private static Exception unwrap(Exception ex)
        {
            // MethodInfo.Invoke and Activator.CreateInstance wrap the called code's exception in a
            // TargetInvocationException; the inner exception is the one recorded and logged.
            TargetInvocationException tie = ex as TargetInvocationException;
            if (tie != null && tie.InnerException != null)
                return tie.InnerException;
            return ex;
        }

        #endregion

        #region Tags

        /// <summary>True when an enabled tag of the name exists.</summary>
        public bool IsProcessableTag(string tagName)
        {
            // Also false for a tag that is registered but disabled.
            return findTag(tagName) != null;
        }

        public object ProcessTag(string tagName, InShopModuleParametersTable parameters)
        {
            return ProcessTag(null, tagName, parameters);
        }

        /// <summary>
        /// Processes the tag inside the collection of the parent identity (null for none).
        /// Throws KeyNotFoundException for an unknown or disabled tag.
        /// </summary>
        public object ProcessTag(string parentIdentity, string tagName, InShopModuleParametersTable parameters)
        {
            IInShopTag tag = findTag(tagName);
            if (tag == null)
                throw new KeyNotFoundException(string.Format("Tag '{0}' does not exist or is disabled.", tagName));
            string timeName = "Tag-" + tagName;
            timeStart(timeName);
            try
            {
                // The table handed to the tag is never null.
                return tag.ProcessTag(parentIdentity, parameters ?? new InShopModuleParametersTable());
            }
            finally
            {
                timeStop(timeName);
            }
        }

        public IInShopCollection GetCollection(string tagName, InShopModuleParametersTable parameters)
        {
            return GetCollection(tagName, null, parameters);
        }

        /// <summary>
        /// The collection of a collection tag. Throws KeyNotFoundException when no enabled
        /// collection tag of the name exists.
        /// </summary>
        public IInShopCollection GetCollection(string tagName, string identity, InShopModuleParametersTable parameters)
        {
            // A registered tag that is not a collection tag gets the same KeyNotFoundException as
            // an unknown one.
            IInShopCollectionTag tag = findTag(tagName) as IInShopCollectionTag;
            if (tag == null)
                throw new KeyNotFoundException(string.Format("Collection tag '{0}' does not exist or is disabled.", tagName));
            string timeName = "Collection-" + tagName;
            timeStart(timeName);
            try
            {
                return tag.GetCollection(identity, parameters ?? new InShopModuleParametersTable());
            }
            finally
            {
                timeStop(timeName);
            }
        }

        public InShopModulePrecompilableType GetTagPreCompilableType(string tagName)
        {
            IInShopTagDefinition definition = findTag(tagName) as IInShopTagDefinition;
            // Unknown tags, disabled tags and tags without a definition all report
            // NonPrecompilable.
            return definition != null ? definition.PrecompilableType : InShopModulePrecompilableType.NonPrecompilable;
        }

        public string GetTagDefaultParameter(string tagName)
        {
            IInShopTagDefinition definition = findTag(tagName) as IInShopTagDefinition;
            return definition != null ? definition.DefaultParameter : null;
        }

        public ParseType GetTagParameterParsingType(string tagName, string paramName)
        {
            IInShopTagDefinition definition = findTag(tagName) as IInShopTagDefinition;
            // Without a definition, every parameter falls back to ParseType.LogExpression.
            return definition != null ? definition.GetParameterParsingType(paramName) : ParseType.LogExpression;
        }

        private IInShopTag findTag(string tagName)
        {
            IInShopTag tag;
            // Like actions, tags are checked against the registry store on every lookup, under
            // their registered name.
            if (tagName != null
                && _tags.TryGetValue(tagName, out tag)
                && InShopModuleRegistryStore.IsEnabled(InShopModuleRegistryStore.ItemTag, tag.TagName))
                return tag;
            return null;
        }

        #endregion

        #region Loading

        private void loadModules()
        {
            // Everything is rebuilt: earlier module instances are dropped, and every processor and
            // tag must be registered again by the new instances' Init.
            _modules.Clear();
            _actions.Clear();
            _tags.Clear();

            // Copied so that adding file types does not change the cached list that other managers
            // share.
            List<Type> moduleTypes = new List<Type>(getConfiguredModuleTypes());
            // Module files come after the configured types; a type already in the list is not
            // added again, so it is created only once.
            foreach (string file in InShopModuleRegistryStore.GetEnabledNames(InShopModuleRegistryStore.ItemModuleFile))
            {
                try
                {
                    foreach (Type type in InShopModuleRegistryStore.GetFileClasses(file, typeof(IInShopModule)))
                    {
                        if (!moduleTypes.Contains(type))
                            moduleTypes.Add(type);
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be loaded is logged and skipped, and the other files and
                    // modules still load.
                    logError(ex, "LoadModuleFile " + file);
                }
            }

            foreach (Type type in moduleTypes)
            {
                try
                {
                    // Needs a parameterless constructor. Init registers into this manager, so
                    // processors and tags land in the dictionaries just cleared. When construction
                    // or Init throws, the module is not added to _modules and so gets no events,
                    // while whatever it registered before the exception stays registered.
                    IInShopModule module = (IInShopModule)Activator.CreateInstance(type);
                    module.Init(_infrastructure, this);
                    _modules.Add(module);
                }
                catch (Exception ex)
                {
                    logError(unwrap(ex), "InitModule " + type.FullName);
                }
            }

            // Tag files are handled last, so their tags replace module tags of the same name.
            foreach (string file in InShopModuleRegistryStore.GetEnabledNames(InShopModuleRegistryStore.ItemTagFile))
            {
                try
                {
                    foreach (Type tagType in InShopModuleRegistryStore.GetFileClasses(file, typeof(IInShopTag)))
                        RegisterTag(InshopTagManager.CreateTag(tagType, _infrastructure));
                }
                catch (Exception ex)
                {
                    logError(unwrap(ex), "LoadTagFile " + file);
                }
            }
        }

        /// <summary>
        /// Module types named in the configuration, resolved once per configured value.
        /// </summary>
        private List<Type> getConfiguredModuleTypes()
        {
            // The configuration is read on every load; the cached types are reused only while the
            // value stays the same.
            string value = _configManager.ReadValue(InShopModulesConfiguration.SectionName, InShopModulesConfiguration.ModulesKey);
            value = value ?? string.Empty;
            lock (_staticLock)
            {
                // Compared as a whole string, so any change to the value, even in whitespace,
                // makes every type resolve again.
                if (_configuredTypes != null && value == _configuredValue)
                    return _configuredTypes;
            }

            List<Type> types = new List<Type>();
            // Entries may be separated by ';' or by line breaks; for example "A.Mod; B.Mod, BLib"
            // gives the entries "A.Mod" and "B.Mod, BLib".
            foreach (string part in value.Split(new char[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string typeName = part.Trim();
                if (typeName.Length == 0)
                    continue;
                try
                {
                    Type type = resolveType(typeName);
                    if (type == null)
                        throw new TypeLoadException(string.Format("Module type '{0}' was not found.", typeName));
                    if (!typeof(IInShopModule).IsAssignableFrom(type) || type.IsAbstract)
                        throw new TypeLoadException(string.Format("Type '{0}' is not a module (IInShopModule).", typeName));
                    if (!types.Contains(type))
                        types.Add(type);
                }
                catch (Exception ex)
                {
                    // An entry that does not resolve, or is not a concrete module, is logged and
                    // left out; since the list is cached without it, it is tried again only when
                    // the configured value changes.
                    logError(ex, "LoadModules");
                }
            }

            lock (_staticLock)
            {
                // Resolution ran outside the lock, so concurrent callers may each resolve the
                // types, and the list stored last is the one kept.
                _configuredValue = value;
                _configuredTypes = types;
            }
            return types;
        }

        /// <summary>
        /// Finds a type by "Namespace.Type" (in the loaded assemblies) or "Namespace.Type, Assembly"
        /// (also from the modules folder).
        /// </summary>
        private Type resolveType(string typeName)
        {
            // First attempt: Type.GetType with a case-insensitive lookup that returns null instead
            // of throwing.
            Type type = Type.GetType(typeName, false, true);
            if (type != null)
                return type;

            // Everything after the first comma is taken as the assembly name; for example "My.Mod,
            // MyLib" gives the type "My.Mod" and the file "MyLib.dll".
            int comma = typeName.IndexOf(',');
            string name = comma >= 0 ? typeName.Substring(0, comma).Trim() : typeName;
            string assemblyName = comma >= 0 ? typeName.Substring(comma + 1).Trim() : null;

            if (string.IsNullOrEmpty(assemblyName))
            {
                // Without an assembly name, the loaded assemblies are searched in the order they
                // are listed, and the first match ignoring case wins.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(name, false, true);
                    if (type != null)
                        return type;
                }
                return null;
            }

            // With an assembly name, the file is looked for only in the modules folder under the
            // application path; with no folder configured or no file there, null is returned.
            string folder = _configManager.ReadValue(InShopModulesConfiguration.SectionName, InShopModulesConfiguration.ModulesFolderKey);
            if (!string.IsNullOrEmpty(folder))
            {
                string file = Path.Combine(Path.Combine(ConfigManager.ApplicationPath, folder), assemblyName + ".dll");
                if (File.Exists(file))
                    return Assembly.LoadFrom(file).GetType(name, false, true);
            }
            return null;
        }

        private Dictionary<string, int> getModuleIDs()
        {
            lock (_staticLock)
            {
                if (_moduleIDs != null)
                    return _moduleIDs;
            }

            // Keys ignore case; rows with a null ID or name are skipped, and when a name repeats
            // (ignoring case) the first row read wins.
            Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Disposing the reader closes it, which also releases its connection, since DBEngine
            // opens readers to close their connection.
            using (SqlDataReader reader = _dbEngine.ExecuteReader(CommandType.Text, "SELECT intIDModule, strModuleName FROM dbo.SMA_InShopModule"))
            {
                while (reader.Read())
                {
                    if (reader.IsDBNull(0) || reader.IsDBNull(1))
                        continue;
                    string name = Convert.ToString(reader.GetValue(1));
                    if (!ids.ContainsKey(name))
                        ids.Add(name, Convert.ToInt32(reader.GetValue(0)));
                }
            }
            lock (_staticLock)
            {
                // The query ran outside the lock, so concurrent first callers may each query, and
                // the map stored last stays.
                _moduleIDs = ids;
            }
            return ids;
        }

        #endregion

        private void timeStart(string name)
        {
            // Timing is optional; without a TimeLog both helpers do nothing.
            if (TimeLog != null)
                TimeLog.Start(name);
        }

        private void timeStop(string name)
        {
            if (TimeLog != null)
                TimeLog.Stop(name);
        }

        private void logError(Exception ex, string action)
        {
            // Every error of this class is logged at Error level under LogModuleName, with the
            // action text telling where it happened.
            _shopManager.LogError(ex, LogLevel.Error, LogModuleName, action);
        }
    }
}
