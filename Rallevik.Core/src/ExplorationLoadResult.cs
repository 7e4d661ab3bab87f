/*
 * Holds the outcome of loading an exploration map: the map, which source supplied it, and an
 * optional warning. RecoveredFromBackup is true only when the backup supplied it.
 */
namespace Rallevik.Core
{
    public sealed class ExplorationLoadResult
    {
        internal ExplorationLoadResult(ExplorationMap map, ExplorationLoadSource source, string warning)
        {
            Map = map; Source = source; Warning = warning;
        }
        public ExplorationMap Map { get; private set; }
        public ExplorationLoadSource Source { get; private set; }
        public bool RecoveredFromBackup { get { return Source == ExplorationLoadSource.Backup; } }
        public string Warning { get; private set; }
    }
}
