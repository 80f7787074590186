/*
 * Logs start, end, cancel and failure of the plugin's own commands in every attached AutoCAD
 * drawing, together with the menu macro that dispatches each one. Initialize subscribes to the
 * document manager's create, activate and destroy events. Hooking the drawing that is already
 * active waits for the first Idle event, guarded by a one-shot flag. Created or activated drawings
 * get four command handlers, and drawings about to be destroyed lose them, with AttachedDocuments
 * recording which drawings are hooked. Terminate undoes every subscription, and
 * ClassicCommandMacroPolicy builds the macro text that gets logged.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.ApplicationServices;

namespace CadRoadReferenceCenterline.Plugin
{
    internal static class ClassicCommandDispatchMonitor
    {
        /// <summary>
        /// Kept so that Terminate unsubscribes from the same collection Initialize subscribed to.
        /// </summary>
        private static DocumentCollection? _documents;
        /// <summary>
        /// Set by Schedule, then consumed by either the Idle handler or Terminate; only the caller
        /// whose TryConsume succeeds removes the Idle handler.
        /// </summary>
        private static int _initialAttachScheduled;
        private static bool _started;
        /// <summary>
        /// Case-insensitive set of command names to log, built once when the class is first used.
        /// </summary>
        private static readonly HashSet<string> Commands = BuildCommands();
        /// <summary>
        /// Drawings that currently carry the four command handlers; Add returning false stops a
        /// drawing that is both created and activated from being subscribed twice.
        /// </summary>
        private static readonly HashSet<Document> AttachedDocuments = new HashSet<Document>();

        internal static void Initialize()
        {
            if (_started) return;
            try
            {
                var documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                if (documents == null)
                {
                    RoadReferenceCenterlineMenu.AppendMenuLog("UI dispatch monitor unavailable: DocumentManager=null.");
                    return;
                }
                _documents = documents;
                // Set before any subscription so that, if a later step throws, Terminate does not
                // return early and still unhooks whatever was attached.
                _started = true;
                documents.DocumentCreated += OnDocumentCreated;
                documents.DocumentActivated += OnDocumentActivated;
                documents.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
                InitialIdleOneShotGate.Schedule(ref _initialAttachScheduled);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnInitialAttachIdle;
                RoadReferenceCenterlineMenu.AppendMenuLog("UI dispatch monitor initialized; existing document attach deferred to Idle.");
            }
            catch (Exception ex)
            {
                RoadReferenceCenterlineMenu.AppendMenuLog("UI dispatch monitor initialization failed: " + ex);
                // Rolls back any partial subscriptions and resets _started, so Initialize can be
                // tried again.
                Terminate();
            }
        }

        internal static void Terminate()
        {
            if (!_started) return;
            _started = false;
            // Skipped when the Idle handler has already consumed the flag and unhooked itself.
            if (InitialIdleOneShotGate.TryConsume(ref _initialAttachScheduled))
            {
                TryDetach(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnInitialAttachIdle, "Idle");
            }
            var documents = _documents;
            _documents = null;
            if (documents != null)
            {
                TryDetach(() => documents.DocumentCreated -= OnDocumentCreated, "DocumentCreated");
                TryDetach(() => documents.DocumentActivated -= OnDocumentActivated, "DocumentActivated");
                TryDetach(() => documents.DocumentToBeDestroyed -= OnDocumentToBeDestroyed, "DocumentToBeDestroyed");
            }
            // Iterates a copy because Detach removes entries, and changing a HashSet while
            // enumerating it throws.
            foreach (var document in new List<Document>(AttachedDocuments)) Detach(document);
            AttachedDocuments.Clear();
        }

        private static void OnInitialAttachIdle(object? sender, EventArgs args)
        {
            // Runs its body at most once per Schedule; it then unhooks itself before doing any
            // work.
            if (!InitialIdleOneShotGate.TryConsume(ref _initialAttachScheduled)) return;
            TryDetach(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnInitialAttachIdle, "Idle");
            // Terminate may have run before this Idle event; in that case the handler only unhooks
            // itself.
            if (!_started) return;
            try
            {
                var document = _documents?.MdiActiveDocument;
                // Attach ignores null, so the null case only produces the log message below.
                Attach(document);
                if (document == null)
                    RoadReferenceCenterlineMenu.AppendMenuLog("UI dispatch unavailable: MdiActiveDocument=null; open or create a drawing before choosing a drawing command.");
            }
            catch (Exception ex)
            {
                RoadReferenceCenterlineMenu.AppendMenuLog("UI dispatch initial active-document attach failed: " + ex);
            }
        }

        private static void OnDocumentCreated(object? sender, DocumentCollectionEventArgs? args) => Attach(args?.Document);
        private static void OnDocumentActivated(object? sender, DocumentCollectionEventArgs? args) => Attach(args?.Document);
        private static void OnDocumentToBeDestroyed(object? sender, DocumentCollectionEventArgs? args) => Detach(args?.Document);

        private static void Attach(Document? document)
        {
            // The drawing is added to the set only after the started and null checks pass, so a
            // rejected call leaves the set unchanged.
            if (!_started || document == null || !AttachedDocuments.Add(document)) return;
            try
            {
                document.CommandWillStart += OnWillStart;
                document.CommandEnded += OnEnded;
                document.CommandCancelled += OnCancelled;
                document.CommandFailed += OnFailed;
            }
            catch (Exception ex)
            {
                // Undoes any handlers added before the failure and drops the drawing from the set,
                // so a later create or activate event can try again.
                TryDetachCommandEvents(document);
                AttachedDocuments.Remove(document);
                RoadReferenceCenterlineMenu.AppendMenuLog("UI dispatch document attach failed: " + ex);
            }
        }

        private static void Detach(Document? document)
        {
            // Drawings that were never attached are left alone, so Terminate and a destroy event
            // cannot both detach the same one.
            if (document == null || !AttachedDocuments.Remove(document)) return;
            TryDetachCommandEvents(document);
        }

        private static void TryDetachCommandEvents(Document document)
        {
            TryDetach(() => document.CommandWillStart -= OnWillStart, "CommandWillStart");
            TryDetach(() => document.CommandEnded -= OnEnded, "CommandEnded");
            TryDetach(() => document.CommandCancelled -= OnCancelled, "CommandCancelled");
            TryDetach(() => document.CommandFailed -= OnFailed, "CommandFailed");
        }

        /// <summary>
        /// Each unsubscription is isolated, so one failure is logged without stopping the remaining
        /// detaches.
        /// </summary>
        private static void TryDetach(Action detach, string eventName)
        {
            try { detach(); }
            catch (Exception ex) { RoadReferenceCenterlineMenu.AppendMenuLog("UI dispatch event detach failed: " + eventName + ". " + ex); }
        }
        private static void OnWillStart(object? sender, CommandEventArgs? args) => Log(sender, args, "WillStart");
        private static void OnEnded(object? sender, CommandEventArgs? args) => Log(sender, args, "Ended");
        private static void OnCancelled(object? sender, CommandEventArgs? args) => Log(sender, args, "Cancelled");
        private static void OnFailed(object? sender, CommandEventArgs? args) => Log(sender, args, "Failed");

        private static void Log(object? sender, CommandEventArgs? args, string state)
        {
            try
            {
                var command = args?.GlobalCommandName ?? string.Empty;
                // Commands outside the plugin's set are ignored, so ordinary AutoCAD commands
                // produce no log entries.
                if (!Commands.Contains(command)) return;
                var document = sender as Document;
                var macro = ClassicCommandMacroPolicy.Build(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Major,
                    command);
                // The ETX control characters are shown as <ETX> so the log line stays readable.
                RoadReferenceCenterlineMenu.AppendMenuLog($"Entry dispatch: Command={command}; Macro={macro.Replace("\u0003", "<ETX>")}; Host={Autodesk.AutoCAD.ApplicationServices.Core.Application.Version}; Dispatch={state}; Document={(document == null ? "<null>" : document.Name)}.");
            }
            catch (Exception ex) { RoadReferenceCenterlineMenu.AppendMenuLog("Entry dispatch logging failed: " + ex); }
        }

        private static HashSet<string> BuildCommands()
        {
            // RDBATCHPLOTEXEC plus each menu item's command; because comparison ignores case, a
            // command reported as "rdbatchplotexec" still matches.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "RDBATCHPLOTEXEC" };
            foreach (var group in PluginMenuDefinition.Groups)
            foreach (var item in group.Items) result.Add(item.Command);
            return result;
        }
    }

    internal static class ClassicCommandMacroPolicy
    {
        internal static string Build(int hostMajorVersion, string command)
        {
            // Rejects null or whitespace-only names; when called from Log, this exception is
            // caught and logged.
            if (command == null || command.Trim().Length == 0)
                throw new ArgumentException("Command is required.", nameof(command));
            if (CadRoadReferenceCenterline.Commands.CommandPreselectionPolicy.SupportsCommand(command))
                return CadRoadReferenceCenterline.Commands.CommandPreselectionPolicy.BuildMenuMacro(command, true);
            return "\u0003\u0003" + command + " ";
        }
    }
}
