// Stand-in for DunGen (assembly DunGen), the dungeon generator that the game ships as its own
// DLL. Not DunGen: a few public types, one with a public nested type, for the patcher's forwarders.
namespace DunGen
{
    public class Dungeon { }

    public class Tile { }

    public class DungeonGenerator
    {
        public enum GenerationStatus { NotStarted, Generating, Complete }
    }
}
