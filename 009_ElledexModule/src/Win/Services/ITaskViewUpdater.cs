/*
 * A factory makes one updater per task Oid. It gets a UI dispatcher for posting actions and a
 * callback for errors. Refresh receives the Oids of new entries.
 */
using System;
using System.Collections.Generic;

namespace Elledex.Module.Win.Services {
    public interface ITaskViewUpdater {
        void Refresh( IReadOnlyList<Guid> newEntryOids );
    }

    public interface ITaskViewUpdaterFactory {
        ITaskViewUpdater Create( Guid taskOid, IUiDispatcher ui, Action<Exception> onError );
    }

    public interface IUiDispatcher {
        void Post( Action action );
    }
}
