using System.Threading.Tasks;

namespace MeldaRix.Libraries.Common.Extensions
{
    public static class CommonExtensions
    {
        /// <summary>
        /// Waits for the task on the calling thread without the captured context and rethrows its
        /// own exception rather than an AggregateException.
        /// </summary>
        public static void ExecuteSync(this Task task)
        {
            Task.Run(() => task).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static T ExecuteSync<T>(this Task<T> task)
        {
            return Task.Run(() => task).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// The string with value added at its end.
        /// </summary>
        public static string Append(this string text, string value)
        {
            return text + value;
        }
    }
}
