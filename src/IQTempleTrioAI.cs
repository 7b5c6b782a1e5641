/*
 * Trio AI hooks: two injected bool queries and an event raised at pattern end.
 */
using System;

public interface IQTempleTrioAI
{
    Func<bool> GetPatternActiveStateHandler { get; set; }
    Func<bool> RequestEnhancedPatternHandler { get; set; }
    event Action<IQTempleTrioAI> OnPatternEnd;
}
