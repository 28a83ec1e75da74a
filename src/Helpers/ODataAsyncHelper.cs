#define CODE_ANALYSIS

using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace ElleLix.Historian.OData.Helpers
{
    /// <summary>
    /// Async Helper.
    /// </summary>
    public static class ODataAsyncHelper
    {
        /// <summary>
        /// Task factory dedicated to the worker method.
        /// </summary>
        private static readonly TaskFactory TaskFactory = new
            TaskFactory(CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);

        /// <summary>
        ///Runs the sync.
        /// </summary>
        /// <param name="func">The function.</param>
        public static void RunSync(Func<Task> func)
        {
            TaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
        }

        /// <summary>
        ///Runs the sync.
        /// </summary>
        /// <typeparam name="TResult">Task result type.</typeparam>
        /// <param name="func">The function.</param>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures", Justification = "ok")]
        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        {
            return TaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
        }
    }
}
