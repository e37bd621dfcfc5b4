/*
 * Two-value tag for a job's origin: single execution or automatic.
 */
namespace AutoBak2.Utils;

public enum JobSource
{
    SingleExecution,
    Automatic,
}
