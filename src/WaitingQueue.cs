using System.Collections.Generic;

namespace OneDriveClassifier
{
    /// <summary>
    /// The queue of cache files waiting for the database; callers lock it themselves.
    /// </summary>
    public class WaitingQueue<T> : Queue<T>
    {
    }
}
