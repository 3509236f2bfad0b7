/*
 * Checks the agent's behaviour with xUnit. The tests cover enabled state from settings, starting
 * and finishing transactions, how the EnterPlugin and AsyncEnterPlugin forms see the current
 * transaction, plugin reporting and stack capture. Several tests share Agent.Instance, so each one
 * finishes the transactions it starts.
 */
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Fennevio.AppProtect.Tests
{
    public class AgentTests
    {
        [Fact]
        public void AgentFromSettingsIsEnabledUnlessTheySayOtherwise()
        {
            Assert.True(new Agent(new NameValueCollection()).Enabled);

            var disabled = new Agent(new NameValueCollection { { "enabled", "false" } });
            Assert.False(disabled.Enabled);
            // A disabled agent is expected to return null from StartTransaction.
            Assert.Null(disabled.StartTransaction());
        }

        [Fact]
        public void InstanceIsEnabledAndStartsTransaction()
        {
            Assert.True(Agent.Instance.Enabled);
            var t = Agent.Instance.StartTransaction();
            Assert.NotNull(t);
            Agent.Instance.FinishTransaction(t);
        }

        [Fact]
        public void FinishedTransactionLeavesNoCurrentTransaction()
        {
            var agent = Agent.Instance;
            var first = agent.StartTransaction();
            var second = agent.StartTransaction();
            Assert.NotEqual(first.Uuid, second.Uuid);
            agent.FinishTransaction(first);
            agent.FinishTransaction(second);
            Assert.True(second.Finished);

            // With both transactions finished, none is current. So none of the three EnterPlugin
            // forms may run its callback: the int form must return its default of -1, and the
            // async form must return a completed task.
            bool ran = false;
            Agent.EnterPlugin("test", t => { ran = true; });
            Assert.Equal(-1, Agent.EnterPlugin("test", -1, t => { ran = true; return 1; }));
            Assert.True(Agent.AsyncEnterPlugin("test", t => { ran = true; return Task.CompletedTask; }).IsCompleted);
            Assert.False(ran);
        }

        [Fact]
        public async Task EnterPluginRunsCallbackWithCurrentTransaction()
        {
            var agent = Agent.Instance;
            var transaction = agent.StartTransaction();
            Transaction seen = null;
            Agent.EnterPlugin("test", t => { seen = t; });
            Assert.Same(transaction, seen);
            // The middle argument is the default result. Here a transaction is current, so the
            // callback runs and its Uuid is returned in place of "".
            Assert.Equal(transaction.Uuid, Agent.EnterPlugin("test", "", t => t.Uuid));

            bool awaited = false;
            await Agent.AsyncEnterPlugin("test", async t =>
            {
                await Task.Delay(10);
                awaited = t == transaction;
            });
            Assert.True(awaited);
            agent.FinishTransaction(transaction);
        }

        [Fact]
        public void TransactionFollowsAsyncFlowAcrossThreads()
        {
            var agent = Agent.Instance;
            Transaction started = null, afterAwait = null, afterReturn = null;
            async Task Handle()
            {
                started = agent.StartTransaction();
                await Task.Delay(10);
                // The transaction started before the await must still be current after it, even
                // though the continuation may resume on a pool thread.
                afterAwait = Agent.EnterPlugin<Transaction>("test", null, t => t);
                agent.FinishTransaction(started);
            }
            var thread = new Thread(() =>
            {
                Handle().Wait();
                // Back on the starting thread, after Handle has finished its transaction, no
                // transaction is current, so the null default is returned.
                afterReturn = Agent.EnterPlugin<Transaction>("test", null, t => t);
            });
            thread.Start();
            thread.Join();
            Assert.Same(started, afterAwait);
            Assert.Null(afterReturn);
        }

        [Fact]
        public void PluginIsEnabledOnlyOnceReported()
        {
            var agent = new Agent(new NameValueCollection());
            Assert.False(agent.IsPluginEnabled("sql"));
            Assert.True(agent.ReportPlugin("sql", "query", "loaded", "1.0"));
            Assert.True(agent.IsPluginEnabled("sql"));
        }

        [Fact]
        public void StackHoldsCallingMethod()
        {
            // GetStack is expected to return text that contains the calling test method's name.
            Assert.Contains(nameof(StackHoldsCallingMethod), Context.GetStack());
        }
    }
}
