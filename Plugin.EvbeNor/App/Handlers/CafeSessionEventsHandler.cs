/*
 * Runs the plugin's component analysis each time a cafe session is opening. The constructor
 * subscribes to PluginContext.Notifications.CafeSessionOpening and keeps that subscription in a
 * CompositeDisposable until Dispose ends it.
 */
using Plugin.EvbeNor.App.Helpers;
using System;
using System.Linq;
using System.Reactive.Disposables;

namespace Plugin.EvbeNor.App.Handlers
{
    public class CafeSessionEventsHandler : IDisposable
    {
        readonly IDisposable _subscriptions;

        internal CafeSessionEventsHandler()
        {
            CompositeDisposable disposable = new CompositeDisposable();

            disposable.Add(PluginContext.Notifications.CafeSessionOpening.Subscribe(OnCafeSessionOpening));

            _subscriptions = disposable;
        }

        /// <summary>
        /// The printer and view manager in the event tuple are not used; only the signal itself
        /// triggers the analysis.
        /// </summary>
        private void OnCafeSessionOpening((Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager) obj)
        {
            NecessaryComponentsAnalysisHelpers.RunAnalysis();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose releases the subscription; the finalizer passes false and
        /// touches no managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _subscriptions?.Dispose();
            }
        }

        ~CafeSessionEventsHandler()
        {
            // Called from finalizer.
            Dispose(false);
        }
    }
}
