/*
 * Exposes the native agent library as static methods that take and return raw handles. Every
 * method acquires one process-wide mutex and picks the musl build of the library on Alpine Linux,
 * the glibc build on other Linux, or throws NotSupportedException elsewhere. It then releases the
 * mutex in a finally block, so the mutex is freed on both return and throw. Strings coming back
 * from native code pass through ConvertToString, which copies them into managed memory and hands
 * the native buffer back through drop_string. Config, agent, transaction, table and timer handles
 * are produced by some wrappers and consumed by others.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

using Fennevio.AppProtect.Native;

namespace Fennevio.AppProtect
{
    static internal class LibAgent 
    {
        /// <summary>
        /// One unnamed mutex guards every native call, so at most one thread is inside the library
        /// at a time. System.Threading.Mutex is reentrant for its owning thread, which lets
        /// ConvertToString call drop_string while the outer wrapper still holds it; each WaitOne is
        /// matched by one ReleaseMutex.
        /// </summary>
        static Mutex mut;
        
        /// <summary>
        /// Copies a native string and then frees it, so the returned managed string is the only
        /// copy left and the pointer must not be used afterwards.
        /// </summary>
        static string ConvertToString(nint ptr)
        {
            // The copy must happen before drop_string, since the buffer is gone once it is handed
            // back.
            string text = Marshal.PtrToStringAnsi(ptr);
            // Runs while the calling wrapper still holds the mutex; drop_string acquires it a
            // second time, which the owning thread is allowed to do.
            drop_string(ptr);
            return text;
        }

        /// <summary>
        /// Computed once; the check needs both Linux and the Alpine release file, so the file alone
        /// on another OS does not select the musl build.
        /// </summary>
        static bool isAlpine;
        static LibAgent()
        {
            // The static constructor finishes before any wrapper runs, so the mutex and the
            // platform flag are always ready on first use.
            mut = new Mutex();
            isAlpine = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && File.Exists("/etc/alpine-release");
        }

        /// <summary>
        /// Starts a native configuration that set_config fills and new_agent consumes.
        /// </summary>
        public static nint new_config()
        {
            try
            {
                // Waits without a timeout, so a thread stalled inside the native library blocks
                // every other wrapper in the process.
                mut.WaitOne();

                // Alpine is tested first because it also reports as Linux; reversing the two
                // checks would send musl systems to the glibc build.
                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_new_config();
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_new_config();
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                // Runs after both return and throw, including the unsupported-platform exception,
                // so the mutex is never left held. The release must happen on the acquiring
                // thread, which holds here because no wrapper awaits between WaitOne and
                // ReleaseMutex.
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Adds one name/value pair to a config from new_config; Agent calls it once per key and
        /// ignores the returned flag.
        /// </summary>
        public static bool set_config(nint config, string name, string value)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_set_config(config, name, value);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_set_config(config, name, value);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Creates an agent from a populated config; Agent passes "agent-dotnet" as the type and
        /// its assembly version string.
        /// </summary>
        public static nint new_agent(string type, string version, nint config)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_new_agent(type, version, config);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_new_agent(type, version, config);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Agent.Enabled calls this on every read, so each read takes the mutex and crosses into
        /// native code.
        /// </summary>
        public static bool is_enabled(nint agent)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_is_enabled(agent);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_is_enabled(agent);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Agent calls this only from its finalizer and only for handles it owns; the handle must
        /// not be used afterwards.
        /// </summary>
        public static void close_agent(nint agent)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_close_agent(agent);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_close_agent(agent);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Sends one type/name/version triple for an agent; Agent uses it for its runtime and
        /// language entries.
        /// </summary>
        public static bool report(nint agent, string type, string name, string version)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_report(agent, type, name, version);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_report(agent, type, name, version);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reports one plugin's name, hooks, status and version; the native result is passed
        /// straight back through Agent.ReportPlugin.
        /// </summary>
        public static bool report_plugin(nint agent, string name, string hooks, string status, string version)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_report_plugin(agent, name, hooks, status, version);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_report_plugin(agent, name, hooks, status, version);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Looked up by plugin name on every call, with nothing cached on the managed side.
        /// </summary>
        public static bool is_plugin_enabled(nint agent, string plugin)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_is_plugin_enabled(agent, plugin);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_is_plugin_enabled(agent, plugin);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns zero when nothing is started, which Agent turns into a null Transaction; Agent
        /// always passes a null id.
        /// </summary>
        public static nint start_transaction(nint agent, string id)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_start_transaction(agent, id);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_start_transaction(agent, id);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Agent zeroes its own copy of the transaction handle right after this returns.
        /// </summary>
        public static void finish_transaction(nint transaction)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_finish_transaction(transaction);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_finish_transaction(transaction);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// The uuid comes back as a native string, so it is copied and freed by ConvertToString
        /// while the mutex is still held.
        /// </summary>
        public static string transaction_uuid(nint transaction)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return ConvertToString(LinuxMuslLibAgent.libagent_transaction_uuid(transaction));
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return ConvertToString(LinuxGnuLibAgent.libagent_transaction_uuid(transaction));
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }
        

        /// <summary>
        /// Creates an array-style table attached to a transaction; array_size is a native-width
        /// unsigned count, so negative sizes cannot be expressed.
        /// </summary>
        public static nint create_array(nint transaction, nuint array_size)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_create_array(transaction, array_size);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_create_array(transaction, array_size);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Creates a key-based table attached to a transaction; map_size is likewise a native-width
        /// unsigned count.
        /// </summary>
        public static nint create_map(nint transaction, nuint map_size)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_create_map(transaction, map_size);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_create_map(transaction, map_size);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Releases a table handle; the handle must not be passed to any other wrapper afterwards.
        /// </summary>
        public static void drop_table(nint table)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_drop_table(table);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_drop_table(table);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Hands a native string buffer back to the library. ConvertToString reaches here with the
        /// mutex already held, so this WaitOne nests inside the caller's acquisition.
        /// </summary>
        public static void drop_string(nint str)
        {
            try
            {
                // For a nested call this only raises the owner's acquisition count, and the
                // matching release below lowers it again without freeing the mutex for other
                // threads.
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_drop_string(str);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_drop_string(str);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// The set_* wrappers write a value under a string key; this one stores an empty value.
        /// </summary>
        public static void set_nil(nint table, string key)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_set_nil(table, key);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_set_nil(table, key);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Stores a boolean under a string key.
        /// </summary>
        public static void set_boolean(nint table, string key, bool value)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_set_boolean(table, key, value);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_set_boolean(table, key, value);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Numbers cross as double, so integers beyond 2^53 lose precision on the way in.
        /// </summary>
        public static void set_number(nint table, string key, double value)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_set_number(table, key, value);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_set_number(table, key, value);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Nests one table handle inside another under a string key.
        /// </summary>
        public static void set_table(nint table, string key, nint value)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_set_table(table, key, value);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_set_table(table, key, value);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Strings go in as raw bytes plus an explicit length instead of being marshalled as text,
        /// so the caller chooses the encoding and supplies the byte count.
        /// </summary>
        public static void set_string(nint table, string key, byte[] value, nuint len)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_set_string(table, key, value, len);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_set_string(table, key, value, len);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// The seti_* wrappers address entries by integer index instead of by key; this one stores
        /// an empty value.
        /// </summary>
        public static void seti_nil(nint table, int index)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_seti_nil(table, index);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_seti_nil(table, index);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Stores a boolean at an integer index.
        /// </summary>
        public static void seti_boolean(nint table, int index, bool value)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_seti_boolean(table, index, value);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_seti_boolean(table, index, value);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Stores a double at an integer index, with the same precision limit as set_number.
        /// </summary>
        public static void seti_number(nint table, int index, double value)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_seti_number(table, index, value);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_seti_number(table, index, value);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Nests one table handle inside another at an integer index.
        /// </summary>
        public static void seti_table(nint table, int index, nint value)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_seti_table(table, index, value);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_seti_table(table, index, value);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Index-based counterpart of set_string, again taking bytes plus a separate length.
        /// </summary>
        public static void seti_string(nint table, int index, byte[] value, nuint len)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_seti_string(table, index, value, len);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_seti_string(table, index, value, len);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns the table's length as nuint; callers indexing with int must convert it.
        /// </summary>
        public static nuint len(nint table)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_len(table);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_len(table);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns the native type code of the value under a key; the managed side does no mapping
        /// of these integers.
        /// </summary>
        public static int get_type(nint table, string key)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_get_type(table, key);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_get_type(table, key);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Index-based counterpart of get_type, returning the same kind of integer code.
        /// </summary>
        public static int geti_type(nint table, int index)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_geti_type(table, index);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_geti_type(table, index);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }
        
        /// <summary>
        /// Reads a boolean under a string key; the result is whatever the native call returns.
        /// </summary>
        public static bool get_boolean(nint table, string key)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_get_boolean(table, key);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_get_boolean(table, key);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reads a number under a string key as a double.
        /// </summary>
        public static double get_number(nint table, string key)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_get_number(table, key);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_get_number(table, key);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns a nested table handle found under a key, usable with the other table wrappers.
        /// </summary>
        public static nint get_table(nint table, string key)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    return LinuxMuslLibAgent.libagent_get_table(table, key);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_get_table(table, key);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns a managed copy of the string under a key; the native buffer has already been
        /// released when this returns.
        /// </summary>
        public static string get_string(nint table, string key)
        {
            try
            {
                mut.WaitOne();

                // The copy and the release both happen inside this try, so they run under the same
                // lock as the lookup.
                if (isAlpine)
                    return ConvertToString(LinuxMuslLibAgent.libagent_get_string(table, key));
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return ConvertToString(LinuxGnuLibAgent.libagent_get_string(table, key));
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reads a boolean at an integer index.
        /// </summary>
        public static bool geti_boolean(nint table, int index)
        {
            try
            {
                mut.WaitOne();

                if (isAlpine)
                    return LinuxMuslLibAgent.libagent_geti_boolean(table, index);
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_geti_boolean(table, index);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reads a number at an integer index as a double.
        /// </summary>
        public static double geti_number(nint table, int index)
        {
            try
            {
                mut.WaitOne();

                if (isAlpine)
                    return LinuxMuslLibAgent.libagent_geti_number(table, index);
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_geti_number(table, index);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns a nested table handle found at an integer index.
        /// </summary>
        public static nint geti_table(nint table, int index)
        {
            try
            {
                mut.WaitOne();

                if (isAlpine)
                    return LinuxMuslLibAgent.libagent_geti_table(table, index);
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_geti_table(table, index);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Index-based counterpart of get_string, with the same copy-then-release handling.
        /// </summary>
        public static string geti_string(nint table, int index)
        {
            try
            {
                mut.WaitOne();

                if (isAlpine)
                    return ConvertToString(LinuxMuslLibAgent.libagent_geti_string(table, index));
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return ConvertToString(LinuxGnuLibAgent.libagent_geti_string(table, index));
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Renders a table as a native string and returns a managed copy, freeing the native one.
        /// </summary>
        public static string debug(nint table)
        {
            try
            {
                mut.WaitOne();

                if (isAlpine)
                    return ConvertToString(LinuxMuslLibAgent.libagent_debug(table));
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return ConvertToString(LinuxGnuLibAgent.libagent_debug(table));
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        public static void log(nint agent, string target, string file, int line, int level, string message)
        {
            try
            {
                mut.WaitOne();

                if(isAlpine)
                    LinuxMuslLibAgent.libagent_log(agent, target, file, line, level, message);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_log(agent, target, file, line, level, message);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Creates a timer handle for a transaction from a kind and a name; the native side does
        /// not start it here.
        /// </summary>
        public static nint new_timer(nint transaction, string kind, string name)
        {
            try
            {
                mut.WaitOne();

                if (isAlpine)
                    return LinuxMuslLibAgent.libagent_new_timer(transaction, kind, name);
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_new_timer(transaction, kind, name);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Starts a timer created by new_timer.
        /// </summary>
        public static void start_timer(nint timer)
        {
            try
            {
                mut.WaitOne();

                if (isAlpine)
                    LinuxMuslLibAgent.libagent_start_timer(timer);
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_start_timer(timer);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Stops a timer created by new_timer.
        /// </summary>
        public static void stop_timer(nint timer)
        {
            try
            {
                mut.WaitOne();

                if (isAlpine)
                    LinuxMuslLibAgent.libagent_stop_timer(timer);
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_stop_timer(timer);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Takes the transaction handle along with the timer, so both must still be valid when this
        /// is called.
        /// </summary>
        public static void finish_timer(nint timer, nint transaction)
        {
            try
            {
                mut.WaitOne();

                if (isAlpine)
                    LinuxMuslLibAgent.libagent_finish_timer(timer, transaction);
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    LinuxGnuLibAgent.libagent_finish_timer(timer, transaction);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Passes a hook call with its plugin name, hook name and metadata table handle to the
        /// native side and returns the native handle it produces.
        /// </summary>
        public static nint run_hook(nint transaction, string plugin, string hook, nint meta)
        {
            try
            {
                mut.WaitOne();

                // Dispatch follows the same Alpine-then-Linux order as every other wrapper.
                if (isAlpine) 
                    return LinuxMuslLibAgent.libagent_run_hook(transaction, plugin, hook, meta);
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return LinuxGnuLibAgent.libagent_run_hook(transaction, plugin, hook, meta);
                else
                    throw new NotSupportedException($"Platform not supported");
            }
            finally 
            {
                // Releases the lock before the returned handle is used, so any later work on that
                // handle goes through another wrapper call.
                mut.ReleaseMutex();
            }
        }
    }
}
