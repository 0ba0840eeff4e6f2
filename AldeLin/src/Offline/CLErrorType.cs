/*
 * Lists change log error kinds starting at 1, so the enum's default of 0 matches no member.
 */
using AldeLin.Model;

namespace AldeLin.Offline
{
    public enum CLErrorType { NoError = 1, NotSpecified, OtherUserHasModified, Deleted}
}
