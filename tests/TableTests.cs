/*
 * Tests hooks and tables on live transactions from Agent.Instance. A hook run inside EnterPlugin
 * must reach a Hook listener with the same transaction, names and meta object. Maps and arrays
 * must give back every kind of value stored in them.
 */
using Xunit;

namespace Fennevio.AppProtect.Tests
{
    public class TableTests
    {
        [Fact]
        public void HookReachesListenerWithItsMeta()
        {
            var agent = Agent.Instance;
            HookEvent heard = null;
            System.EventHandler<HookEvent> listener = (sender, e) => heard = e;
            agent.Hook += listener;
            var transaction = agent.StartTransaction();
            try
            {
                Agent.EnterPlugin("sql", t =>
                {
                    using (var meta = t.CreateMap(1))
                    {
                        meta["query"] = "select 1";
                        Assert.Null(t.RunHook("sql", "query", meta));
                        Assert.Same(transaction, heard.Transaction);
                        Assert.Equal("sql", heard.Plugin);
                        Assert.Equal("query", heard.Hook);
                        // Same rather than Equal: the event must carry the caller's own Table
                        // wrapper.
                        Assert.Same(meta, heard.Meta);
                        Assert.Equal("select 1", heard.Meta["query"]);
                    }
                });
            }
            finally
            {
                agent.Hook -= listener;
                agent.FinishTransaction(transaction);
            }
            // This check sits outside the callback, so the test still fails if EnterPlugin never
            // runs the callback.
            Assert.NotNull(heard);
        }

        [Fact]
        public void MapAndArrayGiveBackEachKindOfValue()
        {
            var agent = Agent.Instance;
            var transaction = agent.StartTransaction();
            using (var map = transaction.CreateMap(5))
            using (var array = transaction.CreateArray(5))
            using (var nested = transaction.CreateArray(1))
            {
                nested[0] = "inner";
                object[] values = { null, true, 42, "grüße ✓", nested };
                for (int i = 0; i < values.Length; i++)
                {
                    map["k" + i] = values[i];
                    array[i] = values[i];
                }
                // Changing nested after it was stored must not change what map and array hold,
                // since both are still expected to read "inner".
                nested[0] = "changed after it was stored";

                // The nil entry still counts, so each Count is 5.
                Assert.Equal(5, map.Count);
                Assert.Equal(5, array.Count);
                Assert.Null(map["k0"]);
                Assert.Null(array[0]);
                Assert.Equal(true, map["k1"]);
                Assert.Equal(true, array[1]);
                Assert.Equal(42.0, map["k2"]);
                Assert.Equal(42.0, array[2]);
                Assert.Equal("grüße ✓", map["k3"]);
                Assert.Equal("grüße ✓", array[3]);
                using (var fromMap = (Table)map["k4"])
                using (var fromArray = (Table)array[4])
                {
                    Assert.Equal("inner", fromMap[0]);
                    Assert.Equal("inner", fromArray[0]);
                }
                Assert.Null(map["absent"]);
            }
            agent.FinishTransaction(transaction);
        }
    }
}
