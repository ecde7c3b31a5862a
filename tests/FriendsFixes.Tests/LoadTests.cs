/*
 * Reads the log written while the game booted and checks that every patch named itself and none
 * reported a failure. The regex takes the bracketed name after the plugin's info prefix, and
 * Distinct counts each name once however many lines it wrote, so 56 is the number of different
 * names.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FriendsFixes.Tests
{
    [Collection("game")]
    public class LoadTests
    {
        readonly GameFixture game;
        public LoadTests(GameFixture game) { this.game = game; }

        [Fact]
        public void EveryFixLogsItsLineAndNoneFailed()
        {
            var lines = game.BootFixLog;
            // Awake's 55 fixes and Start's late Hardened check each log "[name] what it did".
            var names = lines.Select(l => Regex.Match(l, @"^\[Info:Friends Fixes\] \[([^\]]+)\] ")).Where(m => m.Success)
                .Select(m => m.Groups[1].Value).Distinct().ToList();
            Assert.Equal(56, names.Count);
            Assert.Contains("Advanced Movement Pack 'Hardened' (late check)", names);
            Assert.DoesNotContain(lines, l => l.Contains("] failed: "));
            // The map check's line is expected among them as well.
            Assert.Contains(lines, l => l.Contains("[Map check] each map logs what was built"));
        }
    }
}
