/*
 * Two storage modes for data, named Lokal and Gemeinsam.
 */
namespace MsaTool.Core.DataStorage;

public enum DataStorageMode
{
    Lokal,

    Gemeinsam,
}
