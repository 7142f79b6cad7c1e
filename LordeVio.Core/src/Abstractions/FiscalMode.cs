/*
 * Picks the fiscal mode; PosSettings starts at None, and its Pavo fields hold the connection
 * details.
 */
namespace LordeVio.Core.Abstractions;

public enum FiscalMode
{
    None,
    Pavo
}
