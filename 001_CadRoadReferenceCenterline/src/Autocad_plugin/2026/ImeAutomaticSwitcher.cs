/*
 * Switches the input method between a configured English state and a Chinese state as host
 * commands start and finish. ImeAutoSwitchRuntime loads settings from ImeAutoSwitchSettingsStore
 * and forwards command events to ImeAutoSwitchSession. The session keeps a stack of running
 * commands to decide which context to return to, and ImeAutoSwitchController skips repeated
 * contexts and asks the IImePlatformAdapter to apply the target state. ImeCommandContextPolicy
 * classifies commands by normalized name. Every settings copy passes through CloneNormalized,
 * which turns switching off unless the schema and both states are valid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace CadRoadReferenceCenterline.Ime
{
	internal sealed class ImeAutoSwitchRuntime
	{
		private readonly ImeAutoSwitchSettingsStore _store;
		private readonly ImeAutoSwitchSession _session;
		private ImeAutoSwitchSettings _settings;

		internal ImeAutoSwitchRuntime(
			ImeAutoSwitchSettingsStore store,
			IImePlatformAdapter platform)
		{
			if (store == null) throw new ArgumentNullException("store");
			if (platform == null) throw new ArgumentNullException("platform");

			_store = store;
			// Load does not throw on a bad file; it returns disabled settings. The constructor
			// does not read LastDiagnostic.
			_settings = store.Load();
			_session = new ImeAutoSwitchSession(
				new ImeAutoSwitchController(platform, _settings));
		}

		internal ImeAutoSwitchSettings CurrentSettings
		{
			// Returns a normalized copy, so callers cannot change the live settings through it.
			get { return _settings.CloneNormalized(); }
		}

		/// <summary>
		/// The new settings take effect in memory before they are saved. A false return means only
		/// the save failed, and the settings stay applied. Null is treated as disabled.
		/// </summary>
		internal bool TryUpdateSettings(ImeAutoSwitchSettings settings, out string diagnostic)
		{
			ImeAutoSwitchSettings normalized = (settings ?? ImeAutoSwitchSettings.CreateDisabled())
				.CloneNormalized();
			_settings = normalized;
			// This clears the session's command stack and the controller's last context, so the
			// next event always reaches the platform.
			_session.UpdateSettings(normalized);
			return _store.TrySave(normalized, out diagnostic);
		}

		internal ImeSwitchResult OnCommandStarted(string globalCommandName)
		{
			return _session.OnCommandStarted(globalCommandName);
		}

		internal ImeSwitchResult OnCommandEnded(string globalCommandName)
		{
			return _session.OnCommandEnded(globalCommandName);
		}

		internal ImeSwitchResult OnCommandCancelled(string globalCommandName)
		{
			return _session.OnCommandCancelled(globalCommandName);
		}

		internal ImeSwitchResult OnCommandFailed(string globalCommandName)
		{
			return _session.OnCommandFailed(globalCommandName);
		}
	}

	/// <summary>
	/// Failure always sets PlatformFailed, while From never carries a diagnostic.
	/// </summary>
	internal sealed class ImeSwitchResult
	{
		private ImeSwitchResult(ImeSwitchOutcome outcome, string diagnostic)
		{
			Outcome = outcome;
			Diagnostic = diagnostic;
		}

		internal ImeSwitchOutcome Outcome { get; private set; }
		internal string Diagnostic { get; private set; }

		internal static ImeSwitchResult From(ImeSwitchOutcome outcome)
		{
			return new ImeSwitchResult(outcome, null);
		}

		internal static ImeSwitchResult Failure(string diagnostic)
		{
			return new ImeSwitchResult(ImeSwitchOutcome.PlatformFailed, diagnostic);
		}
	}

	internal sealed class ImePlatformResult
	{
		private ImePlatformResult(bool succeeded, string diagnostic)
		{
			Succeeded = succeeded;
			Diagnostic = diagnostic;
		}

		internal bool Succeeded { get; private set; }
		internal string Diagnostic { get; private set; }

		internal static ImePlatformResult Success()
		{
			return new ImePlatformResult(true, null);
		}

		internal static ImePlatformResult Failure(string diagnostic)
		{
			// A null diagnostic is replaced with a generic message, so a failure always carries
			// text.
			return new ImePlatformResult(false, diagnostic ?? "IME platform operation failed.");
		}
	}

	internal sealed class ImeAutoSwitchController
	{
		private readonly IImePlatformAdapter _platform;
		private ImeAutoSwitchSettings _settings;
		/// <summary>
		/// Null means the next MoveTo always calls the platform. It is reset on every settings
		/// update and on every call while switching is disabled.
		/// </summary>
		private ImeInteractionContext? _lastContext;

		internal ImeAutoSwitchController(
			IImePlatformAdapter platform,
			ImeAutoSwitchSettings settings)
		{
			if (platform == null) throw new ArgumentNullException("platform");
			_platform = platform;
			UpdateSettings(settings);
		}

		internal bool IsEnabled
		{
			get { return _settings.Enabled; }
		}

		internal void UpdateSettings(ImeAutoSwitchSettings settings)
		{
			_settings = (settings ?? ImeAutoSwitchSettings.CreateDisabled()).CloneNormalized();
			_lastContext = null;
		}

		internal ImeSwitchResult MoveTo(ImeInteractionContext context)
		{
			if (!_settings.Enabled)
			{
				_lastContext = null;
				return ImeSwitchResult.From(ImeSwitchOutcome.IgnoredDisabled);
			}

			// Repeating the last context returns NoContextChange without touching the platform,
			// for example two text commands in a row.
			if (_lastContext.HasValue && _lastContext.Value == context)
				return ImeSwitchResult.From(ImeSwitchOutcome.NoContextChange);

			// The context is recorded before applying. After a failed apply, another request for
			// the same context returns NoContextChange instead of retrying.
			_lastContext = context;
			ImeInputState target = context == ImeInteractionContext.ChineseTextEditing
				? _settings.ChineseState
				: _settings.EnglishState;
			if (target == null)
				return ImeSwitchResult.From(ImeSwitchOutcome.TargetNotConfigured);

			try
			{
				// The adapter receives a fresh copy of the state. A null result and a thrown
				// exception both become PlatformFailed with a diagnostic.
				ImePlatformResult result = _platform.Apply(target.CloneNormalized());
				return result != null && result.Succeeded
					? ImeSwitchResult.From(ImeSwitchOutcome.Applied)
					: ImeSwitchResult.Failure(
						result == null
							? "IME platform adapter returned no result."
							: result.Diagnostic);
			}
			catch (Exception exception)
			{
				return ImeSwitchResult.Failure(
					exception.GetType().FullName + ": " + exception.Message);
			}
		}
	}

	/// <summary>
	/// The list works as a stack of running commands, so a command nested inside another can hand
	/// the IME back to the enclosing command's context.
	/// </summary>
	internal sealed class ImeAutoSwitchSession
	{
		private readonly ImeAutoSwitchController _controller;
		private readonly List<CommandFrame> _commands = new List<CommandFrame>();

		internal ImeAutoSwitchSession(ImeAutoSwitchController controller)
		{
			if (controller == null) throw new ArgumentNullException("controller");
			_controller = controller;
		}

		internal void UpdateSettings(ImeAutoSwitchSettings settings)
		{
			_commands.Clear();
			_controller.UpdateSettings(settings);
		}

		internal ImeSwitchResult OnCommandStarted(string globalCommandName)
		{
			if (!_controller.IsEnabled)
				return ImeSwitchResult.From(ImeSwitchOutcome.IgnoredDisabled);

			// Classify normalizes the raw name itself, so the stored Name and the classification
			// agree.
			CommandFrame frame = new CommandFrame
			{
				Name = ImeCommandContextPolicy.Normalize(globalCommandName),
				Context = ImeCommandContextPolicy.Classify(globalCommandName)
			};
			_commands.Add(frame);
			return _controller.MoveTo(frame.Context);
		}

		internal ImeSwitchResult OnCommandEnded(string globalCommandName)
		{
			return FinishCommand(globalCommandName);
		}

		internal ImeSwitchResult OnCommandCancelled(string globalCommandName)
		{
			return FinishCommand(globalCommandName);
		}

		internal ImeSwitchResult OnCommandFailed(string globalCommandName)
		{
			return FinishCommand(globalCommandName);
		}

		/// <summary>
		/// The top frame is popped only when its name matches, ignoring case. An empty stack or a
		/// mismatch means the events are out of step, so the whole stack is dropped and the
		/// command-line state is used. For example: MTEXT starts, ZOOM starts, and ZOOM ends,
		/// leaving [MTEXT], so the Chinese state returns.
		/// </summary>
		private ImeSwitchResult FinishCommand(string globalCommandName)
		{
			if (!_controller.IsEnabled)
				return ImeSwitchResult.From(ImeSwitchOutcome.IgnoredDisabled);

			string normalized = ImeCommandContextPolicy.Normalize(globalCommandName);
			int top = _commands.Count - 1;
			if (top < 0 || !string.Equals(
				_commands[top].Name,
				normalized,
				StringComparison.OrdinalIgnoreCase))
			{
				_commands.Clear();
				return _controller.MoveTo(ImeInteractionContext.CommandLine);
			}

			_commands.RemoveAt(top);
			// The next context is that of the enclosing command, or the command line when none
			// remain.
			ImeInteractionContext target = _commands.Count == 0
				? ImeInteractionContext.CommandLine
				: _commands[_commands.Count - 1].Context;
			return _controller.MoveTo(target);
		}

		private sealed class CommandFrame
		{
			internal string Name;
			internal ImeInteractionContext Context;
		}
	}

	[DataContract]
	internal sealed class ImeAutoSwitchSettings
	{
		internal const int CurrentSchemaVersion = 1;

		/// <summary>
		/// Deserialization skips this constructor, so a file without SchemaVersion loads with 0 and
		/// then normalizes to disabled.
		/// </summary>
		internal ImeAutoSwitchSettings()
		{
			SchemaVersion = CurrentSchemaVersion;
		}

		[DataMember(Order = 1, IsRequired = false)]
		public int SchemaVersion { get; set; }

		[DataMember(Order = 2, IsRequired = false)]
		public bool Enabled { get; set; }

		[DataMember(Order = 3, IsRequired = false)]
		public ImeInputState EnglishState { get; set; }

		[DataMember(Order = 4, IsRequired = false)]
		public ImeInputState ChineseState { get; set; }

		internal static ImeAutoSwitchSettings CreateDisabled()
		{
			return new ImeAutoSwitchSettings();
		}

		/// <summary>
		/// Enabled survives only when the schema is current and both states normalize to non-null.
		/// The copy always gets the current schema from the constructor. For example, Enabled true
		/// with a 7-character English layout id gives a null English state, so Enabled becomes
		/// false.
		/// </summary>
		internal ImeAutoSwitchSettings CloneNormalized()
		{
			int version = SchemaVersion;
			ImeInputState english = EnglishState == null ? null : EnglishState.CloneNormalized();
			ImeInputState chinese = ChineseState == null ? null : ChineseState.CloneNormalized();
			return new ImeAutoSwitchSettings
			{
				Enabled = version == CurrentSchemaVersion
					&& Enabled
					&& english != null
					&& chinese != null,
				EnglishState = english,
				ChineseState = chinese
			};
		}
	}

	internal sealed class ImeAutoSwitchSettingsStore
	{
		private readonly string _path;

		internal ImeAutoSwitchSettingsStore(string path)
		{
			if (path == null || path.Trim().Length == 0)
				throw new ArgumentException("An IME settings path is required.", "path");
			// The full path is fixed once here, so later changes to the working directory do not
			// move the settings file.
			_path = Path.GetFullPath(path);
		}

		internal string LastDiagnostic { get; private set; }

		/// <summary>
		/// A missing file returns disabled settings with no diagnostic. Unreadable content, or
		/// content that is not a settings object, returns disabled settings with a reason in
		/// LastDiagnostic.
		/// </summary>
		internal ImeAutoSwitchSettings Load()
		{
			LastDiagnostic = null;
			if (!File.Exists(_path))
				return ImeAutoSwitchSettings.CreateDisabled();

			try
			{
				using (FileStream stream = File.OpenRead(_path))
				{
					ImeAutoSwitchSettings loaded = CreateSerializer().ReadObject(stream)
						as ImeAutoSwitchSettings;
					if (loaded == null)
					{
						LastDiagnostic =
							"IME settings did not contain a settings object; automatic switching remains disabled.";
						return ImeAutoSwitchSettings.CreateDisabled();
					}
					return loaded.CloneNormalized();
				}
			}
			catch (Exception exception)
			{
				LastDiagnostic = "IME settings could not be read; automatic switching remains disabled. "
					+ exception.GetType().FullName + ": " + exception.Message;
				return ImeAutoSwitchSettings.CreateDisabled();
			}
		}

		/// <summary>
		/// Writes to a uniquely named temporary file beside the target and then swaps it in.
		/// File.Replace is used when the target exists, with a one-off backup that is then deleted;
		/// File.Move is used when it does not. On failure the temporary file is removed and the
		/// message goes to both LastDiagnostic and diagnostic.
		/// </summary>
		internal bool TrySave(ImeAutoSwitchSettings settings, out string diagnostic)
		{
			ImeAutoSwitchSettings normalized = (settings ?? ImeAutoSwitchSettings.CreateDisabled())
				.CloneNormalized();
			string directory = Path.GetDirectoryName(_path);
			string token = Guid.NewGuid().ToString("N");
			string temporaryPath = _path + "." + token + ".tmp";
			string backupPath = _path + "." + token + ".replace-backup";

			try
			{
				if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
				// CreateNew fails if the name already exists; the GUID token in the name keeps
				// each attempt distinct.
				using (FileStream stream = new FileStream(
					temporaryPath,
					FileMode.CreateNew,
					FileAccess.Write,
					FileShare.None))
				{
					CreateSerializer().WriteObject(stream, normalized);
					stream.Flush();
				}

				if (File.Exists(_path))
				{
					File.Replace(temporaryPath, _path, backupPath, true);
					// Deleting the backup is best-effort, so a leftover backup does not turn a
					// successful save into a failure.
					TryDelete(backupPath);
				}
				else File.Move(temporaryPath, _path);

				LastDiagnostic = null;
				diagnostic = null;
				return true;
			}
			catch (Exception exception)
			{
				TryDelete(temporaryPath);
				LastDiagnostic = "IME settings could not be saved. "
					+ exception.GetType().FullName + ": " + exception.Message;
				diagnostic = LastDiagnostic;
				return false;
			}
		}

		private static DataContractJsonSerializer CreateSerializer()
		{
			return new DataContractJsonSerializer(typeof(ImeAutoSwitchSettings));
		}

		/// <summary>
		/// Swallows every error so cleanup can never replace the outcome the caller reports.
		/// </summary>
		private static void TryDelete(string path)
		{
			try
			{
				if (File.Exists(path)) File.Delete(path);
			}
			catch (Exception)
			{
			}
		}
	}

	internal static class ImeCommandContextPolicy
	{
		/// <summary>
		/// Commands in this set use the Chinese state; any other command uses the command-line
		/// state.
		/// </summary>
		private static readonly HashSet<string> ChineseEditingCommands =
			new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{
				"TEXT",
				"DTEXT",
				"MTEXT",
				"TEXTEDIT",
				"DDEDIT",
				"MTEDIT",
				"ATTDEF",
				"ATTEDIT",
				"EATTEDIT",
				"TABLE",
				"TABLEDIT",
				"LEADER",
				"QLEADER",
				"MLEADER",
				"MLEADEREDIT",
				"MLEADERCONTENTEDIT",
				"DIMEDIT",
				"DIMTEDIT"
			};

		internal static ImeInteractionContext Classify(string globalCommandName)
		{
			string normalized = Normalize(globalCommandName);
			return ChineseEditingCommands.Contains(normalized)
				? ImeInteractionContext.ChineseTextEditing
				: ImeInteractionContext.CommandLine;
		}

		/// <summary>
		/// Trims the name, strips any run of leading '_', '.' and apostrophe characters, and
		/// uppercases the rest. For example, " _.'mtext" becomes "MTEXT", and null becomes an empty
		/// string.
		/// </summary>
		internal static string Normalize(string globalCommandName)
		{
			string value = (globalCommandName ?? string.Empty).Trim();
			int index = 0;
			while (index < value.Length)
			{
				char current = value[index];
				if (current != '_' && current != '.' && current != '\'') break;
				index++;
			}
			return value.Substring(index).ToUpperInvariant();
		}
	}

	[DataContract]
	internal sealed class ImeInputState
	{
		[DataMember(Order = 1, IsRequired = false)]
		public string LayoutId { get; set; }

		[DataMember(Order = 2, IsRequired = false)]
		public bool IsOpen { get; set; }

		[DataMember(Order = 3, IsRequired = false)]
		public uint ConversionMode { get; set; }

		[DataMember(Order = 4, IsRequired = false)]
		public uint SentenceMode { get; set; }

		[DataMember(Order = 5, IsRequired = false)]
		public uint KeyboardLayoutHandle { get; set; }

		/// <summary>
		/// Returns null when the layout id is invalid or the handle is zero. That null then
		/// disables switching through the settings normalization.
		/// </summary>
		internal ImeInputState CloneNormalized()
		{
			string layout = NormalizeLayoutId(LayoutId);
			if (layout == null || KeyboardLayoutHandle == 0) return null;
			return new ImeInputState
			{
				LayoutId = layout,
				IsOpen = IsOpen,
				ConversionMode = ConversionMode,
				SentenceMode = SentenceMode,
				KeyboardLayoutHandle = KeyboardLayoutHandle
			};
		}

		/// <summary>
		/// Requires exactly 8 hex digits after trimming and returns them uppercased. For example, "
		/// 0000abcd " becomes "0000ABCD", and anything else gives null.
		/// </summary>
		internal static string NormalizeLayoutId(string value)
		{
			string candidate = (value ?? string.Empty).Trim();
			if (candidate.Length != 8) return null;
			for (int index = 0; index < candidate.Length; index++)
			{
				char current = candidate[index];
				bool hex = (current >= '0' && current <= '9')
					|| (current >= 'a' && current <= 'f')
					|| (current >= 'A' && current <= 'F');
				if (!hex) return null;
			}
			return candidate.ToUpperInvariant();
		}
	}
}
