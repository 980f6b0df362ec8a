/*
 * Two doubles, the value pair returned by the loss-model random functions.
 */
namespace Risk.Platform.Logic
{
    internal struct DoublePair
    {
        internal double v0;
        internal double v1;
    }
}
