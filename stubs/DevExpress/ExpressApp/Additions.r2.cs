// Stand-in additions for the XAF XPO object space (DevExpress.ExpressApp.Xpo): only the members Elledex calls.
using System.Threading;
using System.Threading.Tasks;
using DevExpress.Data.Filtering;

namespace DevExpress.ExpressApp.Xpo
{
    public partial class XPObjectSpace
    {
        /// <summary>The first object of type T that meets the criteria (null when none), as a task.</summary>
        public Task<T> FindObjectAsync<T>(CriteriaOperator criteria, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The stand-in reads synchronously.
            return Task.FromResult(FindObject<T>(criteria));
        }
    }
}
