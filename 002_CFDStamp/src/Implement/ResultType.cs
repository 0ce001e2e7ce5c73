/*
 * Result categories with explicit numeric values, zero meaning success.
 */
namespace CFDStamp.Implement
{
    public enum ResultType
    {
        SUCCESS = 0,
        WARNING = 1,
        FAIL = 2,
        NO_FOUND = 3
    }
}
