/*
 * Represents one agent transaction by its native pointer. It creates map and array tables tied to
 * that pointer, runs named hooks and times sections of work. RunHook raises the agent's hook event
 * before calling run_hook. Timer returns a disposable that starts a native timer when it is
 * created, then stops and finishes it on Dispose.
 */
using System;

namespace Fennevio.AppProtect
{
    public class Transaction
    {
        internal nint pointer;
        private Agent agent;

        internal Transaction(Agent agent, nint pointer)
        {
            this.agent = agent;
            this.pointer = pointer;
        }

        public bool Finished { get; internal set; }

        public string Uuid { get { return LibAgent.transaction_uuid(pointer); } }

        public Table CreateMap(int size)
        {
            return new Table(LibAgent.create_map(pointer, (nuint)size));
        }

        public Table CreateArray(int size)
        {
            return new Table(LibAgent.create_array(pointer, (nuint)size));
        }

        public Table RunHook(string plugin, string hook, Table meta)
        {
            agent.InvokeHookEvent(new HookEvent(this, plugin, hook, meta));
            // A zero result becomes null. The tests expect null from the "sql" "query" hook.
            nint result = LibAgent.run_hook(pointer, plugin, hook, meta.pointer);
            if (result == IntPtr.Zero)
                return null;
            return new Table(result);
        }

        public IDisposable Timer(string name, string kind)
        {
            // Timer takes name and then kind, while the TransactionTimer constructor takes kind
            // and then name.
            return new TransactionTimer(this, kind, name);
        }

        class TransactionTimer : IDisposable
        {
            private Transaction transaction;
            private nint timer;

            public TransactionTimer(Transaction transaction, string kind, string name)
            {
                this.transaction = transaction;
                timer = LibAgent.new_timer(transaction.pointer, kind, name);
                LibAgent.start_timer(timer);
            }

            public void Dispose()
            {
                LibAgent.stop_timer(timer);
                LibAgent.finish_timer(timer, transaction.pointer);
            }
        }
    }
}
