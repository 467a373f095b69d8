/*
 * Process-wide registry of management endpoint modules, reached through the lazily created
 * Instance. Create loads modules once from a module directory: a directory with subfolders is
 * handed to ModuleScanner, while a flat directory has its top-level DLLs loaded one by one and a
 * ModuleInfo module appended. Modules given to AddModule beforehand are added after the loaded
 * ones, and Resolve then looks modules up by ID. Initialization runs under ObjectLock and sets
 * _isInitialized only at the end, so a failed attempt can be retried.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using DraroTec.ManagementEndpoint.ModuleResolution;
using Microsoft.Extensions.Logging;
using DraroTec.ManagementEndpoint.Module;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraroTec.ManagementEndpoint.Server
{
    public class ModuleManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so concurrent first calls share one
        /// manager.
        /// </summary>
        private static readonly Lazy<ModuleManager> _instance =
            new Lazy<ModuleManager>(() => new ModuleManager());

        public static ModuleManager Instance => _instance.Value;
        private static readonly object ObjectLock = new object();

        private List<IRoyalManagementEndpointModule> _registeredModules = new List<IRoyalManagementEndpointModule>();
        /// <summary>
        /// Only read during initialization, so modules added after Create has run are not
        /// registered.
        /// </summary>
        private readonly List<IRoyalManagementEndpointModule> _additionalModules = new List<IRoyalManagementEndpointModule>();
        private bool _isInitialized = false;

        private ModuleManager()
        {
        }

        public string ModulePath { get; set; }

        public ILogger? Logger { get; set; }

        public void Create(string path, ILogger logger)
        {
            // Concurrent first requests load the modules once
            lock (ObjectLock)
            {
                // A null logger becomes NullLogger.Instance before it is stored in Logger.
                InitModules(path, logger ?? NullLogger.Instance);
            }
        }

        public void AddModule(IRoyalManagementEndpointModule module)
        {
            _additionalModules.Add(module);
        }

        #region Manager flags
        public void CreateWithoutRequiringModulePath()
        {
            InitModulesWithoutRequiringModulePath();
        }
        #endregion

        private void InitModules(string path, ILogger logger)
        {
            // Repeat calls return here, ignoring any new path or logger.
            if (_isInitialized)
                return;

            Logger = logger;
            ModulePath = path;

            if (string.IsNullOrWhiteSpace(ModulePath))
            {
                try
                {
                    // With no path given, falls back to a Modules folder beside this assembly; if
                    // that lookup throws, ModulePath stays blank and the existence check below
                    // throws.
                    var binDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                                 ?? string.Empty;
                    ModulePath = Path.Combine(binDir, "Modules");
                }
                catch
                {
                    // ignored
                }
            }

            if (!Directory.Exists(ModulePath))
            {
                // Thrown before _isInitialized is set, so the next Create tries again.
                throw new Exception("Module path not found");
            }

            var dirInfo = new DirectoryInfo(ModulePath);
            var subDirectories = dirInfo.GetDirectories();

            // The layout is chosen by whether any subfolder exists: Modules\Foo\Foo.dll uses the
            // scanner, while Modules\Foo.dll uses the legacy load.
            if (subDirectories.Length > 0)
                InitModulesNew();
            else
                InitModulesLegacy();

            _isInitialized = true;
        }

        private void InitModulesNew()
        {
            // Re-entering ObjectLock while Create already holds it is allowed, since a C# lock is
            // reentrant on the same thread.
            lock (ObjectLock)
            {
                var scanner = new ModuleScanner(Logger);
                var moduleTypes = scanner.ScanForModules(new DirectoryInfo(ModulePath));

                foreach (var moduleType in moduleTypes)
                {
                    // Types the scanner returns that are abstract or cannot be constructed come
                    // back null and are dropped.
                    var module = ReflectionHelper.InstantiateType<IRoyalManagementEndpointModule>(moduleType);
                    if (module != null)
                        _registeredModules.Add(module);
                }

                foreach (var additionalModule in _additionalModules)
                {
                    _registeredModules.Add(additionalModule);
                }
            }
        }

        private void InitModulesLegacy()
        {
            lock (ObjectLock)
            {
                // Load all Modules in the List
                var dlls = Directory.GetFiles(ModulePath, "*.dll", SearchOption.TopDirectoryOnly);
                foreach (var dll in dlls)
                {
                    // Each DLL is loaded into the process; a failing one is logged inside
                    // RegisterModule and the loop continues.
                    RegisterModule(dll, Logger);
                }

                _registeredModules.AddRange(_additionalModules);

                // Create the mandatory Core Module
                _registeredModules.Add(new Module.ModuleInfo.ModuleInfo(_registeredModules));
            }
        }

        private void InitModulesWithoutRequiringModulePath()
        {
            lock (ObjectLock)
            {
                ModulePath = string.Empty;
                if (_isInitialized)
                    return;
                // Replaces any existing list instead of adding to it, and _additionalModules are
                // not included on this path.
                _registeredModules = new List<IRoyalManagementEndpointModule>();
                _registeredModules.Add(new Module.ModuleInfo.ModuleInfo(_registeredModules));
                _isInitialized = true;
            }
        }

        public void RegisterModule(IRoyalManagementEndpointModule module)
        {
            try
            {
                Logger?.LogDebug("Trying to register module {ModuleID}", module.ModuleID);

                // No duplicate check: a second module with the same ID is added, but Resolve keeps
                // returning the first.
                _registeredModules.Add(module);

                Logger?.LogDebug("Successfully registered module {ModuleID}", module.ModuleID);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "An exception happened while registering module {ModuleID}", module.ModuleID);
            }
        }

        public void RegisterModule(string assemblyPath, ILogger logger)
        {
            try
            {
                Logger?.LogDebug("Trying to register module {AssemblyPath}", assemblyPath);

                var ass = Assembly.LoadFrom(assemblyPath);
                var classModules = ReflectionHelper.InstantiateAllClassesThatImplement<IRoyalManagementEndpointModule>(ass);

                // Assigns Logger to our modules
                foreach (var module in classModules)
                {
                    // Modules receive the logger passed in, while the manager's own messages go to
                    // Logger.
                    module.Logger = logger;
                }

                // Register the found Classes
                _registeredModules.AddRange(classModules);

                Logger?.LogDebug("Module {AssemblyPath} contains {Module.Count} classes that implement IRoyalManagementEndpointModule", assemblyPath, classModules.Count);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "An exception happened while loading module {AssemblyPath} from path", assemblyPath);
            }
        }

        public void RegisterModule(Assembly ass)
        {
            try
            {
                // A null assembly is skipped silently.
                if (ass != null)
                    _registeredModules.AddRange(ReflectionHelper.InstantiateAllClassesThatImplement<IRoyalManagementEndpointModule>(ass));
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "An exception happened while loading module {Module} from assembly", ass?.FullName ?? "n/a");
            }
        }

        public IRoyalManagementEndpointModule Resolve(string moduleId)
        {
            // Linear scan with an exact, case-sensitive ID match; returns null when nothing
            // matches, which callers treat as an unknown target.
            foreach (var module in _registeredModules)
            {
                if (module.ModuleID == moduleId)
                    return module;
            }

            return null;
        }

        public bool IsModuleRegistered(string moduleId)
        {
            return Resolve(moduleId) != null;
        }

        public static List<string> GetModulesThatRequireLoadedUserProfile()
        {
            return new() { "" };
        }
    }
}
