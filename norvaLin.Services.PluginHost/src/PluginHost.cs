using System;
using System.IO;
using System.Collections;
using System.Runtime.ExceptionServices;
using System.Reflection;

using norvaLin.Utilities.Logging;

namespace norvaLin.Services
{
    /// <summary>
    /// The plugin host allows loading new plugins from assemblies
    /// </summary>
    public class PluginHost
    {
        #region Singleton
        /// <summary>
        /// Gets the singleton instance of the PluginHost
        /// </summary>
        public static PluginHost Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        // Assures lazy initialization
        private class Nested
        {
            static Nested()
            {
            }

            /// <summary>
            /// The empty static constructor keeps the type from being marked beforefieldinit, so
            /// the instance is created on first access to Instance and not earlier.
            /// </summary>
            internal static readonly PluginHost instance = new PluginHost();
        }
        #endregion

        /// <summary>
        /// Creates a new plugin object from a type
        /// </summary>
        /// <param name="type">a plugin type</param>
        /// <returns>a generic plugin</returns>
        private IGenericPlugin New(Type type)
        {
            IGenericPlugin plugin = null;
            try
            {
                // Any constructor failure yields null, so the caller cannot tell a failing plugin
                // from one that was never found.
                plugin = (IGenericPlugin)Activator.CreateInstance(type);
            }
            catch (Exception)
            {
            }

            return plugin;
        }

        /// <summary>
        /// Loads all plugins found in the specified path
        /// </summary>
        /// <param name="path">a path to load plugin types from</param>
        /// <param name="tasklogger">optional logger</param>
        /// <param name="freset">if true then clear object tables</param>
        [HandleProcessCorruptedStateExceptions]
        private void PrivateLoadPlugins(string path, Logger tasklogger, bool freset)
        {
            // A reset also clears the path table, so previously scanned folders are read again.
            if (freset)
            {
                m_AssemblyFileTable.Clear();
                m_TypeTable.Clear();
                m_PathTable.Clear();
            }

            // Paths are made absolute so that relative spellings of one folder share a single
            // entry in the path table; their case stays, as file systems may tell case apart.
            path = System.IO.Path.GetFullPath(path);

            if (tasklogger != null)
            {
                tasklogger.Debug("Add plugins from " + path);
            }

            if (m_PathTable.Contains(path))
            {
                return;
            }

            // Marking the path before scanning means a folder whose scan throws part way, for
            // example from Directory.GetFiles on a missing folder, is still skipped on later calls
            // unless the tables are reset.
            m_PathTable.Add(path, 1);

            string[] filenames = Directory.GetFiles(path, "*.dll");
            Assembly a;
            Type[] types;

            foreach (String filename in filenames)
            {
                try
                {
                    a = Assembly.LoadFrom(filename);
                    if (tasklogger != null)
                    {
                        tasklogger.Debug("Accessing assembly " + filename);
                    }
                    if (a != null)
                    {
                        types = a.GetTypes();

                        foreach (var t in types)
                        {
                            // Only concrete types are kept, since interfaces and abstract classes
                            // cannot be instantiated.
                            if ((!t.IsInterface) && (!t.IsAbstract) && (typeof(IGenericPlugin).IsAssignableFrom(t)))
                            {
                                if (t.GetConstructor(Type.EmptyTypes) != null)
                                {
                                    // A throwaway instance is created here only to read its Name,
                                    // so every plugin constructor runs once during loading.
                                    IGenericPlugin plugin = New(t);
                                    if (plugin != null)
                                    {
                                        // Hashtable.Add throws on a duplicate key, so a second
                                        // type reporting an existing plugin name ends the scan of
                                        // this file through the general catch; later types in the
                                        // same file are not registered, but the remaining files
                                        // are still scanned.
                                        m_AssemblyFileTable.Add(plugin.Name, filename);
                                        m_TypeTable.Add(plugin.Name, t);
                                        if (tasklogger != null)
                                        {
                                            tasklogger.Debug("Added plugin " + plugin.Name + " " + t.Name + " " + t.FullName);
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
                catch (ReflectionTypeLoadException e)
                {
                    if (tasklogger != null)
                    {
                        tasklogger.Debug("PluginHost: ReflectionTypeLoadException while getting types from " + filename + ": " + e.Message);
                        for (int i = 0; i < e.LoaderExceptions.Length; i++)
                        {
                            tasklogger.Debug("  LoaderExceptions " + i + ": " + e.LoaderExceptions[i].Message);
                        }
                    }
                }
                catch (BadImageFormatException)
                {
                    //  We are looping through dlls...some will surely fail
                    //  Ignore failure, we can't report well enough to the user
                }
                catch (Exception e)
                {
                    if (tasklogger != null)
                    {
                        tasklogger.Debug("PluginHost: Error while getting types from " + filename + ": " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the object if the plugin type is assignable from a given type
        /// </summary>
        /// <param name="name">the plugin name</param>
        /// <param name="type">the object type</param>
        /// <returns></returns>
        private object PrivateNew(string name, Type type)
        {
            // An unknown name gives null from the Hashtable, and the result is null.
            Type pluginType = (Type)m_TypeTable[name];
            // The plugin must be usable as the requested type; a name registered for another kind
            // of plugin returns null.
            if (pluginType != null && type.IsAssignableFrom(pluginType))
            {
                return New(pluginType);
            }

            return null;
        }


        #region Public functions
        /// <summary>
        /// Creates a new plugin object of given type
        /// </summary>
        /// <param name="name">plugin name</param>
        /// <param name="type">plugin type</param>
        /// <returns>plugin object</returns>
        public static object New(string name, Type type)
        {
            return Instance.PrivateNew(name, type);
        }

        /// <summary>
        /// Loads all plugins from directory
        /// </summary>
        /// <param name="path">path to load plugins from</param>
        public static void LoadPlugins(string path, Logger tasklogger, bool fReset)
        {
            Instance.PrivateLoadPlugins(path, tasklogger, fReset);
        }
        #endregion

        private Hashtable m_AssemblyFileTable = new Hashtable();
        private Hashtable m_TypeTable = new Hashtable();
        private Hashtable m_PathTable = new Hashtable();
    }
}
