/*
 * Runs a sample host for the agent. It prints the agent's version and enabled state, subscribes to
 * hook events and reports the "sql" plugin. Then, for each line of standard input, it starts a
 * transaction, runs the "sql" "query" hook with that line and the current stack as metadata, and
 * finishes the transaction.
 */
using System;
using Fennevio.AppProtect;

namespace Fennevio.AppProtect.Example
{
    // The host's part: the application that the profiler instruments, one request a line of standard input.
    class Program
    {
        static void Main()
        {
            var agent = Agent.Instance;
            Console.WriteLine($"agent {agent.Version}, enabled: {agent.Enabled}");
            agent.Log(LogLevel.Info, "example started");

            agent.Hook += (sender, e) => Console.WriteLine($"hook {e.Plugin}.{e.Hook}: {e.Meta}");

            agent.ReportPlugin("sql", "query", "loaded", "1.0");
            Console.WriteLine($"plugin sql enabled: {agent.IsPluginEnabled("sql")}");

            string line;
            // ReadLine returns null at the end of input, which ends the loop.
            while ((line = Console.ReadLine()) != null)
            {
                var transaction = agent.StartTransaction();
                Console.WriteLine($"transaction {transaction.Uuid}");
                Agent.EnterPlugin("sql", t =>
                {
                    using (var meta = t.CreateMap(2))
                    {
                        meta["query"] = line;
                        meta["stack"] = Context.GetStack();
                        t.RunHook("sql", "query", meta);
                    }
                });
                agent.FinishTransaction(transaction);
            }
        }
    }
}
