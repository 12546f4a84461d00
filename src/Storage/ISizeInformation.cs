using System.Threading;
using System.Threading.Tasks;

namespace Melmedex.Application.Azure.Storage
{
    /// <summary>
    /// Defines a view for the size of an object (can be file or folder)
    /// </summary>
    public interface ISizeInformation
    {
        /// <summary>
        /// Size of the file or folder
        /// </summary>
        long Size { get; }
    }

    /// <summary>
    /// Defines the logger
    /// </summary>
    public interface ISizeLogger
    {
        void LogInformation(string message);
        void LogWarning(string message);
        void LogError(string message);
    }

    public interface ISizeProvider<T> where T : ISizeInformation
    {
        /// <summary>
        /// Defines the information about the size of the object and its children
        /// </summary>
        /// <returns></returns>
        Task<T> ComputeSizeAsync(ISizeLogger sizeLogger, CancellationToken cancellationToken);
    }
}
