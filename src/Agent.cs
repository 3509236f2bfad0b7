/*
 * Wraps a native agent handle for managed callers. An instance either borrows the handle exported
 * by the loaded profiler library (the shared Instance) or creates and owns one from a key/value
 * configuration, reporting runtime and language right after creation. Started transactions are
 * stored in an AsyncLocal so the static plugin entry points can find the one that belongs to the
 * current async flow and time their callbacks against it. Finishing a transaction clears that slot
 * again.
 */
using System;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

using Fennevio.AppProtect.Native;

namespace Fennevio.AppProtect
{
    public partial class Agent
    {
        /// <summary>
        /// Native agent handle passed to every LibAgent call; the finalizer zeroes it after closing
        /// an owned handle.
        /// </summary>
        private nint pointer;
        /// <summary>
        /// True only for handles made by the configuration constructor, so the finalizer never
        /// closes the borrowed profiler handle.
        /// </summary>
        private bool ownPointer;

        [DllImport("FennevioAppProtectProfiler-x64-Linux")]
        static extern nint FennevioAgentInstance();

        /// <summary>
        /// Process-wide instance built on the borrowed profiler handle; unlike the configuration
        /// constructor, it reports no runtime or language.
        /// </summary>
        public static Agent Instance { get; } = new Agent();

        public event EventHandler<HookEvent> Hook;

        private Agent()
        {
            pointer = FennevioAgentInstance();
        }

        public Agent(NameValueCollection config)
        {
            nint cfg = LibAgent.new_config();
            // Each value is read through the indexer, so a key holding several values arrives as
            // one comma-separated string.
            foreach (var k in config.AllKeys)
            {
                LibAgent.set_config(cfg, k, config[k]);
            }
            // The native config must be fully populated before this call, because the agent is
            // created from it.
            pointer = LibAgent.new_agent("agent-dotnet", Version, cfg);
            ownPointer = true;
            // Both reports need a valid handle, so they run only after new_agent has returned one.
            ReportRuntime();
            ReportLanguage();
        }

        ~Agent()
        {
            // Borrowed handles are left alone here.
            if (ownPointer)
            {
                LibAgent.close_agent(pointer);
                pointer = IntPtr.Zero;
            }
        }

        public string Version { get { return VersionUtility.GetVersionOfType(typeof(Agent)); } }

        void ReportRuntime()
        {
            LibAgent.report(pointer, "runtime", ".NET Core", VersionUtility.GetCoreClrVersion());
        }

        void ReportLanguage()
        {
            LibAgent.report(pointer, "language", ".NET Target Framework", VersionUtility.GetTargetFramework());
        }

        public bool Enabled { get { return LibAgent.is_enabled(pointer); } }

        public bool ReportPlugin(string name, string hooks, string status, string version)
        {
            return LibAgent.report_plugin(pointer, name, hooks, status, version);
        }

        public bool IsPluginEnabled(string plugin)
        {
            return LibAgent.is_plugin_enabled(pointer, plugin);
        }

        /// <summary>
        /// AsyncLocal flows into awaited continuations and child tasks, so plugin code running
        /// later in the same flow sees the transaction set by StartTransaction.
        /// </summary>
        static AsyncLocal<Transaction> currentTransaction = new AsyncLocal<Transaction>();
        static Transaction CurrentTransaction 
        {
            get
            {
                return currentTransaction.Value;
            }       
        }
        public static void EnterPlugin(string plugin, Action<Transaction> callback)
        {
            Transaction t = CurrentTransaction;
            // With no current transaction the callback is skipped entirely rather than run
            // untimed.
            if (t == null)
                return; // no transaction
            // The using block stops the timer even when the callback throws.
            using (t.Timer(plugin, "plugin"))
            {
                callback(t);
            }
        }
        public static T EnterPlugin<T>(string plugin, T defaultReturn, Func<Transaction, T> callback)
        {
            Transaction t = CurrentTransaction;
            // Example: EnterPlugin("sql", false, t => ...) outside a transaction returns false
            // without ever invoking the callback.
            if (t == null)
                return defaultReturn; // no transaction
            using (t.Timer(plugin, "plugin"))
            {
                return callback(t);
            }
        }

        public static async Task AsyncEnterPlugin(string plugin, Func<Transaction, Task> callback)
        {
            Transaction t = CurrentTransaction;
            if (t == null)
                return; // no transaction
            // The timer is disposed only after the awaited task completes, so the asynchronous
            // part of the work is included in the measurement.
            using (t.Timer(plugin, "plugin"))
            {
                await callback(t);
            }
        }

        internal void InvokeHookEvent(HookEvent e)
        {
            // Subscribers run synchronously on the calling thread; with none attached nothing
            // happens.
            Hook?.Invoke(this, e);
        }
        
        public Transaction StartTransaction()
        {
            var txn = LibAgent.start_transaction(pointer, null);
            // A zero handle means the native side started nothing; the current transaction is then
            // left unchanged.
            if (txn == IntPtr.Zero)
                return null;
            var t = new Transaction(this, txn);
            // Set before returning so later EnterPlugin calls in this flow pick it up.
            currentTransaction.Value = t;
            return t;
        }

        public void FinishTransaction(Transaction transaction)
        {
            transaction.Finished = true;
            LibAgent.finish_transaction(transaction.pointer);
            // Zeroed after the native finish so later use of this Transaction sees a zero handle
            // rather than a finished one.
            transaction.pointer = IntPtr.Zero;
            currentTransaction.Value = null;
        }

        public void Log(LogLevel level, string message)
        {
            LibAgent.log(pointer, "dll", null, 0, (int)level, message);
        }
    }
}   
