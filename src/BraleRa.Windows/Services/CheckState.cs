/*
 * Lists four result states (pass, fail, unknown, info), each pinned to an explicit numeric value.
 */
namespace BraleRa.Windows.Services;

public enum CheckState
{
    Pass = 0,
    Fail = 1,
    Unknown = 2,
    Info = 3,
}
