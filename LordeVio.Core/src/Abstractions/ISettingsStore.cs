/*
 * Loads and saves the whole PosSettings object as one unit.
 */
namespace LordeVio.Core.Abstractions;

public interface ISettingsStore
{
    PosSettings Load();
    void Save(PosSettings settings);
}
