/*
 * Two data format problems: read access denied, or invalid content.
 */
namespace MsaTool.Core.DataStorage;

public enum DataFormatProblem
{
    ReadAccessDenied,

    Invalid,
}
