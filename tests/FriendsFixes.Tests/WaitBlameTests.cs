using System.Collections.Generic;
using FriendsFixes.Logic;
using Xunit;

namespace FriendsFixes.Tests
{
    public class WaitBlameTests
    {
        [Fact]
        public void NamesTheEndOfAChainAllOfACycleAndNobodyWhenNobodyWaits()
        {
            // 1 waits on 2, 2 waits on 3, 3 waits on nobody: 3 is where everyone is stuck.
            Assert.Equal(new[] { 3 }, WaitBlame.Blame(1, new[] { 2 }, new Dictionary<int, int[]> { [2] = new[] { 3 }, [3] = new int[0] }));
            // Others waiting on this PC, which waits on nobody: this PC is behind.
            Assert.Equal(new[] { 1 }, WaitBlame.Blame(1, new int[0], new Dictionary<int, int[]> { [2] = new[] { 1 }, [3] = new[] { 1 } }));
            // 1 -> 2 -> 3 -> 1: no end, so everyone waited on is named, sorted and once each.
            Assert.Equal(new[] { 1, 2, 3 }, WaitBlame.Blame(1, new[] { 2 }, new Dictionary<int, int[]> { [2] = new[] { 3, 3 }, [3] = new[] { 1 } }));
            // 5 -> 1 -> 2 <-> 4: only the cycle is named, not this PC that merely waits on it.
            Assert.Equal(new[] { 2, 4 }, WaitBlame.Blame(1, new[] { 2 }, new Dictionary<int, int[]> { [5] = new[] { 1 }, [2] = new[] { 4 }, [4] = new[] { 2 } }));
            Assert.Empty(WaitBlame.Blame(1, new int[0], new Dictionary<int, int[]> { [2] = new int[0] }));
        }
    }
}
