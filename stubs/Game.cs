// Stand-in for the game's level generation: only the members the plug-in's SpawnPatch reads.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LevelGeneration
{
    public class LevelSet { public string name; }

    public class LevelGraph { public string name; }

    public class LevelGenerationContext
    {
        public List<object> units = new List<object>();
        public LevelSet Set;
    }

    public class SpawnEnemiesNode
    {
        public int packBudget;
        public float packDensity = 1f;
        public LevelGenerationContext Context;
        public LevelGraph graph;

        // Places one unit per budget point; packBudget is read inside the iterator.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator Execute()
        {
            for (int i = 0; i < packBudget; i++)
            {
                Context.units.Add(new object());
                yield return null;
            }
        }
    }
}

namespace PerfectRandom.Sulfur.Core
{
    public class StaticInstance<T> where T : class
    {
        public static T Instance { get; set; }
    }

    public class WorldEnvironment
    {
        public string id;
        public string name;
    }

    public class GameManager : StaticInstance<GameManager>
    {
        public WorldEnvironment currentEnvironment;
        public int currentLevelIndex;
    }
}
