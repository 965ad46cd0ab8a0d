/*
 * Holds a single integer constant, minus one, named for status-only updates.
 */
namespace OneDriveClassifier
{
    public struct UpdateType
    {
        public const int StatusUpdateOnly = -1;
    }
}
