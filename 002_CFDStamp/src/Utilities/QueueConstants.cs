/*
 * Shared integer constant MAX_REQUESTS, fixed at 200.
 */
namespace CFDStamp.Utilities
{
    public class QueueConstants
    {
        public const int MAX_REQUESTS = 200;

    }
}
