/*
 * Immutable payload for Agent.Hook subscribers: one hook call's transaction, plugin and hook
 * names, and its metadata table.
 */
namespace Fennevio.AppProtect
{
    public class HookEvent
    {
        public Transaction Transaction { get; }
        public string Hook { get; }
        public string Plugin { get; }
        public Table Meta { get; }
        public HookEvent(Transaction transaction, string plugin, string hook, Table meta)
        {
            Transaction = transaction;
            Hook = hook;
            Plugin = plugin;
            Meta = meta;
        }
    }
}
