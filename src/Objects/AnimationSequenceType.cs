namespace Undrium.Objects
{
    /// <summary>
    /// Static is the first member and so the default value. Only the commented members state how
    /// playback ends.
    /// </summary>
    public enum AnimationSequenceType
    {
        Static,
        Repeat,
        PingPong,           //Animation cycles through frames completely before repeating
        Random,
        Once,               //Shows animation a single time, then stops and remains in 'dead' (non visible state)
        OnceThenDie,        //Shows animation once, deleting the current object
        RepeatRandom,
        RandomSingle,       //Selects one animation from list and displays that only
    }
}
