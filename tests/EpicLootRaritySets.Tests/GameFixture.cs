using StandInGame;
using Xunit;

// The game's world and the plug-in's statics are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EpicLootRaritySets.Tests
{
    /// <summary>Each test starts its own game, as the stand-in game program does, in a fresh config folder.</summary>
    public abstract class GameTest : System.IDisposable
    {
        protected GameTest()
        {
            Game = GameHost.Start();
        }

        protected GameHost Game { get; }

        public void Dispose() => Game.Dispose();
    }
}
