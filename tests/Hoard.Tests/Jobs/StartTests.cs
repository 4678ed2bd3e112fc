/*
 * Checks the shared game fixture's captured output for the start line and for the report that all
 * nine features were installed. The fixture is shared through the "game" collection.
 */
using Xunit;

namespace Hoard.Tests.Jobs
{
    [Collection("game")]
    public sealed class StartTests
    {
        readonly Game _g;
        public StartTests(Game g) { _g = g; }

        // the start line and every feature installed.
        [Fact]
        public void StartsWithEveryFeature()
        {
            Assert.Contains("[start] Hoard 1.1.2: ", _g.Output);
            Assert.Contains("[patch] all 9 features installed", _g.Output);
        }
    }
}
