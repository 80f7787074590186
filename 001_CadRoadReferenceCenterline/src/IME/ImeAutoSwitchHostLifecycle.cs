/*
 * Connects the IME auto-switch runtime to AutoCAD's document and command events. Initialize builds
 * the runtime from a settings store at GetSettingsPath and a Win32 platform adapter. It then
 * subscribes to document creation, activation and destruction, and schedules a one-shot Idle
 * handler that attaches the document active at startup. For each attached document, command start,
 * end, cancel and failure are passed through Forward to the matching runtime call. Terminate
 * removes the subscriptions and drops the runtime. Exceptions from attaching, detaching and
 * forwarding are traced instead of being rethrown into AutoCAD.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CadRoadReferenceCenterline.Ime;
using AcApp = Autodesk.AutoCAD.ApplicationServices;

namespace CadRoadReferenceCenterline.Plugin
{
    internal static class ImeAutoSwitchHostLifecycle
    {
        /// <summary>
        /// Which command notification Forward is relaying; Failed is also the switch default, so
        /// any value not listed earlier is treated as a failure.
        /// </summary>
        private enum HostCommandEvent
        {
            Started,
            Ended,
            Cancelled,
            Failed
        }

        /// <summary>
        /// Documents whose four command events are currently subscribed. Add and Remove return
        /// whether the set changed, which makes Attach and Detach idempotent, so repeated Created
        /// and Activated events for one document subscribe only once.
        /// </summary>
        private static readonly HashSet<AcApp.Document> AttachedDocuments =
            new HashSet<AcApp.Document>();

        /// <summary>
        /// The collection whose document events were subscribed, kept so Terminate unsubscribes
        /// from that same instance.
        /// </summary>
        private static AcApp.DocumentCollection _documents;
        /// <summary>
        /// Null before Initialize succeeds and after Terminate; readers copy it to a local before
        /// the null check so it cannot change between the check and the call.
        /// </summary>
        private static ImeAutoSwitchRuntime _runtime;
        /// <summary>
        /// 1 while the startup Idle handler is pending and 0 otherwise, changed only through
        /// InitialIdleOneShotGate so exactly one of Terminate and the Idle handler wins the
        /// removal.
        /// </summary>
        private static int _initialAttachScheduled;
        /// <summary>
        /// Set only after the runtime and collection are stored; a second Initialize does nothing
        /// until Terminate clears it.
        /// </summary>
        private static bool _started;

        internal static void Initialize()
        {
            if (_started)
            {
                return;
            }

            try
            {
                AcApp.DocumentCollection documents = AcApp.Core.Application.DocumentManager;
                if (documents == null)
                {
                    TraceFailure("AutoCAD returned no document manager.", null);
                    return;
                }

                _runtime = new ImeAutoSwitchRuntime(
                    new ImeAutoSwitchSettingsStore(GetSettingsPath()),
                    new Win32ImePlatformAdapter());
                _documents = documents;
                _started = true;

                // Subscriptions come after the state is set because Attach and Forward return
                // early while _started is false.
                documents.DocumentCreated += OnDocumentCreated;
                documents.DocumentActivated += OnDocumentActivated;
                documents.DocumentToBeDestroyed += OnDocumentToBeDestroyed;

                // Documents already open at load raise no Created event, so the active one is
                // attached on the first Idle; the gate is armed before the handler is added so the
                // handler's TryConsume can succeed.
                InitialIdleOneShotGate.Schedule(ref _initialAttachScheduled);
                AcApp.Core.Application.Idle += OnInitialAttachIdle;
            }
            catch (Exception exception)
            {
                TraceFailure("IME host initialization failed.", exception);
                // Rolls back whatever part of the setup had succeeded; Terminate tolerates a null
                // collection and subscriptions that were never made.
                Terminate();
            }
        }

        internal static void Terminate()
        {
            // Clearing the flag and runtime first makes any handler that still fires during
            // teardown return early.
            _started = false;
            _runtime = null;

            // False here means the Idle handler already ran or was never scheduled, and in either
            // case it is no longer subscribed.
            if (InitialIdleOneShotGate.TryConsume(ref _initialAttachScheduled))
            {
                TryDetach(delegate
                {
                    AcApp.Core.Application.Idle -= OnInitialAttachIdle;
                }, "Idle");
            }

            AcApp.DocumentCollection documents = _documents;
            // Cleared before unsubscribing so a repeated Terminate finds null and skips the
            // removals.
            _documents = null;
            if (documents != null)
            {
                TryRemoveDocumentCreated(documents);
                TryRemoveDocumentActivated(documents);
                TryRemoveDocumentToBeDestroyed(documents);
            }

            // Enumerates a copy because Detach removes each document from the set.
            foreach (AcApp.Document document in new List<AcApp.Document>(AttachedDocuments))
            {
                Detach(document);
            }
            AttachedDocuments.Clear();
        }

        internal static ImeAutoSwitchSettings CurrentSettings
        {
            get
            {
                ImeAutoSwitchRuntime runtime = _runtime;
                // Before Initialize or after Terminate this yields a disabled settings object,
                // never null.
                return runtime == null
                    ? ImeAutoSwitchSettings.CreateDisabled()
                    : runtime.CurrentSettings;
            }
        }

        /// <summary>
        /// Returns false with a diagnostic when the host is not initialized or the runtime throws;
        /// otherwise the runtime's own result and diagnostic pass through unchanged.
        /// </summary>
        internal static bool TryUpdateSettings(
            ImeAutoSwitchSettings settings,
            out string diagnostic)
        {
            ImeAutoSwitchRuntime runtime = _runtime;
            if (runtime == null)
            {
                diagnostic = "IME host is not initialized.";
                return false;
            }

            try
            {
                return runtime.TryUpdateSettings(settings, out diagnostic);
            }
            catch (Exception exception)
            {
                // Produces text such as "System.IO.IOException: " followed by the message,
                // matching the format TraceFailure uses.
                diagnostic = exception.GetType().FullName + ": " + exception.Message;
                TraceFailure("IME settings update failed.", exception);
                return false;
            }
        }

        internal static string GetSettingsPath()
        {
            // Resolves to CadRoadReferenceCenterline\ime-auto-switch.json under the current user's
            // roaming application-data folder.
            return Path.Combine(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CadRoadReferenceCenterline"),
                "ime-auto-switch.json");
        }

        private static void OnDocumentCreated(object sender, AcApp.DocumentCollectionEventArgs args)
        {
            try
            {
                // Null args become a null document, which Attach ignores.
                Attach(args == null ? null : args.Document);
            }
            catch (Exception exception)
            {
                TraceFailure("IME document attach failed.", exception);
            }
        }

        private static void OnDocumentActivated(object sender, AcApp.DocumentCollectionEventArgs args)
        {
            try
            {
                // Activation also attaches, which covers documents opened before these handlers
                // were subscribed; documents already in the set are skipped.
                Attach(args == null ? null : args.Document);
            }
            catch (Exception exception)
            {
                TraceFailure("IME active-document attach failed.", exception);
            }
        }

        private static void OnInitialAttachIdle(object sender, EventArgs args)
        {
            // The gate makes the startup attach happen once even if Idle fires again before the
            // handler is removed.
            if (!InitialIdleOneShotGate.TryConsume(ref _initialAttachScheduled))
            {
                return;
            }

            // Unsubscribes before any other work so later Idle events do not re-enter.
            TryDetach(delegate
            {
                AcApp.Core.Application.Idle -= OnInitialAttachIdle;
            }, "Idle");

            // Skips the attach if the host was stopped after the handler was scheduled.
            if (!_started)
            {
                return;
            }

            try
            {
                AcApp.DocumentCollection documents = _documents;
                Attach(documents == null ? null : documents.MdiActiveDocument);
            }
            catch (Exception exception)
            {
                TraceFailure("IME initial active-document attach failed.", exception);
            }
        }

        private static void OnDocumentToBeDestroyed(
            object sender,
            AcApp.DocumentCollectionEventArgs args)
        {
            try
            {
                // Unsubscribing here keeps the command handlers from staying attached to a
                // document that is going away.
                Detach(args == null ? null : args.Document);
            }
            catch (Exception exception)
            {
                TraceFailure("IME document detach failed.", exception);
            }
        }

        private static void Attach(AcApp.Document document)
        {
            // The document is added before subscribing, so a re-entrant Attach for it already sees
            // it as attached and returns.
            if (!_started ||
                document == null ||
                !AttachedDocuments.Add(document))
            {
                return;
            }

            try
            {
                document.CommandWillStart += OnCommandWillStart;
                document.CommandEnded += OnCommandEnded;
                document.CommandCancelled += OnCommandCancelled;
                document.CommandFailed += OnCommandFailed;
            }
            catch (Exception exception)
            {
                // A partial subscription is undone and the document forgotten, so a later Created
                // or Activated event can try again.
                TryDetachCommandEvents(document);
                AttachedDocuments.Remove(document);
                TraceFailure("IME command-event attach failed.", exception);
            }
        }

        private static void Detach(AcApp.Document document)
        {
            // Only documents still in the set are unsubscribed, so a second Detach or an unknown
            // document does nothing.
            if (document == null || !AttachedDocuments.Remove(document))
            {
                return;
            }

            TryDetachCommandEvents(document);
        }

        private static void TryDetachCommandEvents(AcApp.Document document)
        {
            // Each removal is tried on its own, so one failure does not leave the remaining
            // handlers subscribed.
            TryDetach(delegate
            {
                document.CommandWillStart -= OnCommandWillStart;
            }, "CommandWillStart");
            TryDetach(delegate
            {
                document.CommandEnded -= OnCommandEnded;
            }, "CommandEnded");
            TryDetach(delegate
            {
                document.CommandCancelled -= OnCommandCancelled;
            }, "CommandCancelled");
            TryDetach(delegate
            {
                document.CommandFailed -= OnCommandFailed;
            }, "CommandFailed");
        }

        private static void TryRemoveDocumentCreated(AcApp.DocumentCollection documents)
        {
            TryDetach(delegate
            {
                documents.DocumentCreated -= OnDocumentCreated;
            }, "DocumentCreated");
        }

        private static void TryRemoveDocumentActivated(AcApp.DocumentCollection documents)
        {
            TryDetach(delegate
            {
                documents.DocumentActivated -= OnDocumentActivated;
            }, "DocumentActivated");
        }

        private static void TryRemoveDocumentToBeDestroyed(AcApp.DocumentCollection documents)
        {
            TryDetach(delegate
            {
                documents.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
            }, "DocumentToBeDestroyed");
        }

        /// <summary>
        /// Runs one unsubscribe action and traces a failure, tagged with the event name, instead of
        /// throwing.
        /// </summary>
        private static void TryDetach(Action detach, string eventName)
        {
            try
            {
                detach();
            }
            catch (Exception exception)
            {
                TraceFailure(
                    "IME event detach failed: " + eventName + ".",
                    exception);
            }
        }

        private static void OnCommandWillStart(object sender, AcApp.CommandEventArgs args)
        {
            Forward(args, HostCommandEvent.Started);
        }

        private static void OnCommandEnded(object sender, AcApp.CommandEventArgs args)
        {
            Forward(args, HostCommandEvent.Ended);
        }

        private static void OnCommandCancelled(object sender, AcApp.CommandEventArgs args)
        {
            Forward(args, HostCommandEvent.Cancelled);
        }

        private static void OnCommandFailed(object sender, AcApp.CommandEventArgs args)
        {
            Forward(args, HostCommandEvent.Failed);
        }

        /// <summary>
        /// Passes the command's global name, or an empty string when args is null, to the runtime
        /// call for the event. Only a PlatformFailed outcome is traced; other outcomes are left to
        /// the runtime.
        /// </summary>
        private static void Forward(AcApp.CommandEventArgs args, HostCommandEvent hostEvent)
        {
            try
            {
                ImeAutoSwitchRuntime runtime = _runtime;
                if (!_started || runtime == null)
                {
                    return;
                }

                string commandName = args == null ? string.Empty : args.GlobalCommandName;
                ImeSwitchResult result;
                switch (hostEvent)
                {
                    case HostCommandEvent.Started:
                        result = runtime.OnCommandStarted(commandName);
                        break;
                    case HostCommandEvent.Ended:
                        result = runtime.OnCommandEnded(commandName);
                        break;
                    case HostCommandEvent.Cancelled:
                        result = runtime.OnCommandCancelled(commandName);
                        break;
                    default:
                        result = runtime.OnCommandFailed(commandName);
                        break;
                }

                if (result != null &&
                    result.Outcome == ImeSwitchOutcome.PlatformFailed)
                {
                    // Windows context-query failures are intentionally non-fatal.
                    // They are detailed in Diagnostic but never controlled by this
                    // host: no extra native query or conversion-mode write is made.
                    TraceFailure(result.Diagnostic, null);
                }
            }
            catch (Exception exception)
            {
                TraceFailure("IME command-event forwarding failed.", exception);
            }
        }

        /// <summary>
        /// Writes under the category CadRoadReferenceCenterline.IME; an exception from the trace
        /// listeners is swallowed so logging cannot turn a handled failure into a new one.
        /// </summary>
        private static void TraceFailure(string message, Exception exception)
        {
            try
            {
                Trace.WriteLine(
                    exception == null
                        ? message
                        : message + " " + exception.GetType().FullName + ": " + exception.Message,
                    "CadRoadReferenceCenterline.IME");
            }
            catch (Exception)
            {
            }
        }
    }
}
