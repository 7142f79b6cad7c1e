/*
 * Chooses the kind of customer display; PosSettings starts with Monitor.
 */
namespace LordeVio.Core.Abstractions;

public enum CustomerDisplayType
{
    Monitor,
    DigitDisplay
}
