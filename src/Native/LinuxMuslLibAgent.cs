using System;
using System.Runtime.InteropServices;

namespace Fennevio.AppProtect.Native
{
    /// <summary>
    /// This is the musl counterpart of LinuxGnuLibAgent. It exists as a separate class only because
    /// the library name in DllImport must be a constant. Its members must keep exactly the same
    /// names and signatures as the glibc class, including Cdecl, IntPtr handles and UIntPtr sizes.
    /// Code that selects one class or the other then behaves the same on both C libraries. If a
    /// function is added, removed or changed in one class, the other class must get the same
    /// change. Otherwise the binding silently diverges between distributions. Strings returned as
    /// IntPtr have the same ownership rules as in the glibc class: they are read by the caller and
    /// released through libagent_drop_string, not by the marshaller.
    /// </summary>
    internal static class LinuxMuslLibAgent
    {
        /// <summary>
        /// This binds only to an x86_64 build of the native library linked against musl, as used on
        /// distributions such as Alpine. Loading it on a glibc system, or loading the glibc variant
        /// on musl, fails when the first call is made. The failure shows up as a
        /// DllNotFoundException or EntryPointNotFoundException, not at startup. The file has to be
        /// on the runtime's native probing path under exactly this name.
        /// </summary>
        private const string lib = "libagent-x86_64-Linux-musl.so";

        /// <summary>
        ///  Allocate a new config in memory or NULL if error.
        /// @ptr please see @ref ::libagent_new_config
        /// </summary>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libagent_new_config();



        /// <summary>
        /// @ptr please see @ref ::libagent_set_config
        /// </summary>
        /// <param name="config"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool libagent_set_config(IntPtr config, string name, string value);





        /// <summary>
        ///  Allocate a new agent instance in memory or NULL if error.
        ///  Please make sure to free the returned agent instance.
        ///  If an agent connection is established successfully,
        ///  agent will set itself to be enabled. Please use
        ///  @ref libagent_is_enabled() to check its status.<br/>
        ///  If an agent is disabled, it does not do anything with
        ///  @ref libagent_report_plugin, @ref libagent_start_transaction and
        ///  @ref libagent_log. For @ref libagent_start_transaction, it returns NULL.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="version"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libagent_new_agent(string type, string version, IntPtr config);




        /// <summary>
        /// @ptr please see @ref ::libagent_is_enabled
        /// </summary>
        /// <param name="agent"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool libagent_is_enabled(IntPtr agent);


        /// <summary>
        /// Releases the agent created by libagent_new_agent. The IntPtr passed in is left
        /// unchanged, so the caller must stop using it afterwards.
        /// </summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_close_agent(IntPtr agent);

        /// <summary>
        /// @ptr please see @ref ::libagent_report
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool libagent_report(IntPtr agent, string type, string name, string version);


        /// <summary>
        /// @ptr please see @ref ::libagent_report_plugin
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="name"></param>
        /// <param name="hooks"></param>
        /// <param name="status"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool libagent_report_plugin(IntPtr agent, string name, string hooks, string status, string version);


        /// <summary>
        /// @ptr please see @ref ::libagent_is_plugin_enabled
        /// Check to see if a registered plugin is enabled
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="plugin"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool libagent_is_plugin_enabled(IntPtr agent, string plugin);




        /// <summary>
        /// @ptr please see @ref ::libagent_start_transaction
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libagent_start_transaction(IntPtr agent, string id);


        /// <summary>
        /// @ptr please see @ref ::libagent_finish_transaction
        /// </summary>
        /// <param name="transaction"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_finish_transaction(IntPtr transaction);



        /// <summary>
        /// @ptr please see @ref ::libagent_transaction_uuid
        /// </summary>
        /// <param name="transaction"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libagent_transaction_uuid(IntPtr transaction);


        /// <summary>
        /// @ptr please see @ref ::libagent_create_array
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="array_size"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libagent_create_array(IntPtr transaction, UIntPtr array_size);


        /// <summary>
        /// @ptr please see @ref ::libagent_create_map
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="map_size"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libagent_create_map(IntPtr transaction, UIntPtr map_size);


        /// <summary>
        /// @ptr please see @ref ::libagent_drop_table
        /// </summary>
        /// <param name="table"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_drop_table(IntPtr table);


        /// <summary>
        /// @ptr please see @ref ::libagent_drop_string
        /// </summary>
        /// <param name="str"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_drop_string(IntPtr str);


        /// <summary>
        /// @ptr please see @ref ::libagent_set_nil
        /// </summary>
        /// <param name="table"></param>
        /// <param name="key"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_set_nil(IntPtr table, string key);


        /// <summary>
        /// @ptr please see @ref ::libagent_set_boolean
        /// </summary>
        /// <param name="table"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_set_boolean(IntPtr table, string key, bool value);


        /// <summary>
        /// @ptr please see @ref ::libagent_set_number
        /// </summary>
        /// <param name="table"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_set_number(IntPtr table, string key, double value);


        /// <summary>
        /// @ptr please see @ref ::libagent_set_table
        /// </summary>
        /// <param name="table"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_set_table(IntPtr table, string key, IntPtr value);


        /// <summary>
        /// @ptr please see @ref ::libagent_set_string
        /// </summary>
        /// <param name="table"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="len"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_set_string(IntPtr table, string key, byte[] value, UIntPtr len);


        /// <summary>
        /// @ptr please see @ref ::libagent_seti_nil
        /// </summary>
        /// <param name="table"></param>
        /// <param name="index"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_seti_nil(IntPtr table, int index);


        /// <summary>
        /// @ptr please see @ref ::libagent_seti_boolean
        /// </summary>
        /// <param name="table"></param>
        /// <param name="index"></param>
        /// <param name="value"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_seti_boolean(IntPtr table, int index, bool value);


        /// <summary>
        /// @ptr please see @ref ::libagent_seti_number
        /// </summary>
        /// <param name="table"></param>
        /// <param name="index"></param>
        /// <param name="value"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_seti_number(IntPtr table, int index, double value);


        /// <summary>
        /// @ptr please see @ref ::libagent_seti_table
        /// </summary>
        /// <param name="table"></param>
        /// <param name="index"></param>
        /// <param name="value"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_seti_table(IntPtr table, int index, IntPtr value);


        /// <summary>
        /// @ptr please see @ref ::libagent_seti_string
        /// </summary>
        /// <param name="table"></param>
        /// <param name="index"></param>
        /// <param name="value"></param>
        /// <param name="len"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_seti_string(IntPtr table, int index, byte[] value, UIntPtr len);


        /// <summary>
        /// @ptr please see @ref ::libagent_len
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern UIntPtr libagent_len(IntPtr table);


        /// <summary>
        /// @ptr please see @ref ::libagent_get_type
        /// </summary>
        /// <param name="table"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libagent_get_type(IntPtr table, string key);


        /// <summary>
        /// @ptr please see @ref ::libagent_geti_type
        /// </summary>
        /// <param name="table"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libagent_geti_type(IntPtr table, int index);


        /// <summary>
        /// @ptr please see @ref ::libagent_get_boolean
        /// </summary>
        /// <param name="table"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool libagent_get_boolean(IntPtr table, string key);


        /// <summary>
        /// @ptr please see @ref ::libagent_get_number
        /// </summary>
        /// <param name="table"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern double libagent_get_number(IntPtr table, string key);


        /// <summary>
        /// @ptr please see @ref ::libagent_get_table
        /// </summary>
        /// <param name="table"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libagent_get_table(IntPtr table, string key);


        /// <summary>
        /// @ptr please see @ref ::libagent_get_string
        /// </summary>
        /// <param name="table"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libagent_get_string(IntPtr table, string key);


        /// <summary>
        /// @ptr please see @ref ::libagent_geti_boolean
        /// </summary>
        /// <param name="table"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool libagent_geti_boolean(IntPtr table, int index);


        /// <summary>
        /// @ptr please see @ref ::libagent_geti_number
        /// </summary>
        /// <param name="table"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern double libagent_geti_number(IntPtr table, int index);


        /// <summary>
        /// @ptr please see @ref ::libagent_geti_table
        /// </summary>
        /// <param name="table"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libagent_geti_table(IntPtr table, int index);


        /// <summary>
        /// @ptr please see @ref ::libagent_geti_string
        /// </summary>
        /// <param name="table"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libagent_geti_string(IntPtr table, int index);


        /// <summary>
        /// @ptr please see @ref ::libagent_debug
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]

        public static extern IntPtr libagent_debug(IntPtr table);


        /// <summary>
        /// @ptr please see @ref ::libagent_log
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="target"></param>
        /// <param name="file"></param>
        /// <param name="line"></param>
        /// <param name="level"></param>
        /// <param name="message"></param>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_log(IntPtr agent, string target, string file, Int32 line, Int32 level, string message);



        /// <summary>
        /// @ptr please see @ref ::libagent_new_timer
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="kind"></param>
        /// <param name="name"></param>
        /// @retval ptr The created timer if succeed.
        /// @retval NULL An error is occurred.
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libagent_new_timer(IntPtr transaction, string kind, string name);


        /// <summary>
        /// @ptr please see @ref ::libagent_start_timer
        /// </summary>
        /// <param name="timer"></param>
        /// @memberof Timer
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_start_timer(IntPtr timer);



        /// <summary>
        /// @ptr please see @ref ::libagent_stop_timer
        /// </summary>
        /// <param name="timer"></param>
        /// @memberof Timer
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_stop_timer(IntPtr timer);


        /// <summary>
        /// @ptr please see @ref ::libagent_finish_timer
        /// </summary>
        /// <param name="timer"></param>
        /// <param name="transaction"></param>
        /// @memberof Timer
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libagent_finish_timer(IntPtr timer, IntPtr transaction);

        /// <summary>
        /// @ptr please see @ref ::libagent_run_hook
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="plugin"></param>
        /// <param name="hook"></param>
        /// <param name="meta"></param>
        /// <returns></returns>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libagent_run_hook(IntPtr transaction, string plugin, string hook, IntPtr meta);
    }
}
