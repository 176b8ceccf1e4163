/*
 * Names the phases and the ordered story stages that the chapters move through.
 */
namespace Zhuangzi
{
    public enum DreamPhase { Title, Walking, Dream, Reading, Ending, FallingAsleep, Awakening, Dialogue }

    public enum StoryStage
    {
        Reeds, Shore, Tree, Blossoms, Reflections, Wind, Linger, Return, AfterWaking, Farewell, Complete
    }
}
